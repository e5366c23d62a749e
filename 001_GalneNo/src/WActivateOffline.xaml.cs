using System;
using System.IO;
using System.Windows;
using GalneNo.Utilites;
using Microsoft.Win32;

namespace GalneNo
{
    /// <summary>
    /// Offline activation: writes the activation request (Wlicense in file mode) to a file for the
    /// vendor, and installs the licence file the vendor sends back (license.ImportPaidLicense).
    /// </summary>
    public partial class WActivateOffline : Window
    {
        public WActivateOffline()
        {
            InitializeComponent();
        }

        private void Request_Click(object sender, RoutedEventArgs e)
        {
            string request = null;
            var dialog = new Wlicense(0, WpfUtils.JSON_TE_UNILABEL, start_page.GUID_OS, start_page.SOFT_VER, start_page.OS_SOFT, "") { Owner = this };
            // The dialog hands the request JSON back through this event. If request is still null
            // after ShowDialog, nothing was produced, and nothing is saved.
            dialog.onLicEventOffline += json => request = json;
            dialog.ShowDialog();
            if (request == null) return;

            var save = new SaveFileDialog { FileName = start_page.GUID_OS + ".req", Filter = "*.req|*.req" };
            if (save.ShowDialog(this) != true) return;
            try
            {
                File.WriteAllText(save.FileName, request);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                MessageBox.Show(this, UiText.Get("license_request_save_error"));
            }
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            var open = new OpenFileDialog { Filter = "*.lic|*.lic" };
            if (open.ShowDialog(this) != true) return;
            try
            {
                // An InvalidDataException is reported as a licence for another machine; any other
                // failure is reported as a local save error.
                license.ImportPaidLicense(open.FileName);
            }
            catch (InvalidDataException ex)
            {
                // Only the exception type and HResult are logged, not the message.
                Log.Write($"Offline license import: rejected ({ex.GetType().Name}, HResult={ex.HResult}).");
                MessageBox.Show(this, UiText.Get("license_wrong_machine"));
                return;
            }
            catch (Exception ex)
            {
                Log.Write($"Offline license import: failed ({ex.GetType().Name}, HResult={ex.HResult}).");
                MessageBox.Show(this, UiText.Get("license_local_save_error"));
                return;
            }

            new WLicenseActivated { Owner = this }.ShowDialog();
            // Reached only after a successful import; both failure paths return before this.
            start_page.RestartApp();
        }
    }
}
