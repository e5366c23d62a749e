using System.Windows;

namespace GalneNo;

/// <summary>
/// Логика взаимодействия для LicEnd.xaml
/// </summary>
public partial class LicEnd : Window
{
    public LicEnd()
    {
        InitializeComponent();
    }

    private void cost_click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute set to true hands the address to the operating system's default browser;
        // with it false, .NET Core would try to start the address as an executable and throw.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "https://label-vendor.example/prices/",
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Opens the same page as cost_click.
    /// </summary>
    private void rev_click(object sender, RoutedEventArgs e)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "https://label-vendor.example/prices/",
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Closes only this window.
    /// </summary>
    private void Button_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
