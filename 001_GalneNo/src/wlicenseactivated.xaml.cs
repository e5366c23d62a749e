/*
 * A confirmation window shown after activation; its restart button only closes the window.
 */
using System.Windows;

namespace GalneNo
{
    public partial class WLicenseActivated : Window
    {
        public WLicenseActivated()
        {
            InitializeComponent();
        }

        private void Restart_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
