using System.Windows;

namespace GalneNo
{
    /// <summary>Asks how to activate: online with a key (LicenseUi.ActivatePaid) or offline (WActivateOffline).</summary>
    public partial class WActivationMethod : Window
    {
        public WActivationMethod()
        {
            InitializeComponent();
        }

        private void Online_Click(object sender, RoutedEventArgs e)
        {
            LicenseUi.ActivatePaid(this);
        }

        private void Offline_Click(object sender, RoutedEventArgs e)
        {
            new WActivateOffline { Owner = this }.ShowDialog();
        }
    }
}
