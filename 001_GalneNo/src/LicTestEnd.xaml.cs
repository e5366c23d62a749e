/*
 * A window with the same actions as the trial reminder: the pricing page, online activation
 * through Wlicense, and the offline activation form. Closing it does nothing beyond closing the
 * window, because it has no Closing handler. Online activation follows the same path: the dialog
 * reports a response, a success is saved as a paid license plus masked key, and onLic maps the
 * result code to a message and a restart or a shutdown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace GalneNo
{
    public partial class LicTestEnd : Window
    {
        public LicTestEnd()
        {
            InitializeComponent();
        }

        private void cost_click(object sender, RoutedEventArgs e)
        {
            var psi = new ProcessStartInfo
            {
                FileName = "https://vendor.example/prices/",
                UseShellExecute = true
            };
            Process.Start(psi);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void rev_click(object sender, RoutedEventArgs e)
        {
            var psi = new ProcessStartInfo
            {
                FileName = "https://vendor.example/prices/",
                UseShellExecute = true
            };
            Process.Start(psi);
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void req_Click(object sender, RoutedEventArgs e)
        {
            WpfUtils.JsonResponse? resp = null;
            Wlicense dlg = new Wlicense(1, WpfUtils.JSON_TE_UNILABEL, start_page.GUID_OS, start_page.SOFT_VER, start_page.OS_SOFT, "");
            bool req_get = false;
            // The response comes back through the event; the dispatcher call assigns resp on the
            // UI thread.
            dlg.onLicEvent += (m) =>
            {
                req_get = true;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    resp = m;
                });
            };
            dlg.ShowDialog();
            // With no event raised the dialog was simply cancelled, and the window stays as it
            // was.
            if (resp == null && req_get == false)
            {
                // пользователь отменил, просто не реагируем
                return;
            }
            // The event fired but carried no response, so this is handled as the host-unreachable
            // code.
            if (resp == null)
            {
                onLic(-11);
                Close();
                return;
            }
            // The string "0" in the error field marks success; any other value carries a server
            // description in error_descr.
            if (resp.error.Equals("0"))
            {
                try
                {
                    // The key is stored only after the license itself has been saved, and onLic(1)
                    // and Close run only if both calls return normally.
                    license.SavePaidLicense(resp);
                    license.SaveMaskedActiveLicenseKey(dlg.EnteredLicenseKey);
                    onLic(1);
                    Close();
                }
                catch (InvalidDataException ex)
                {
                    Log.Write($"License activation after trial: rejected ({ex.GetType().Name}, HResult={ex.HResult}).");
                    MessageBox.Show(GalneNo.Utilites.UiText.Get("license_wrong_machine"));
                }
                catch (Exception ex)
                {
                    Log.Write($"License activation after trial: saving failed ({ex.GetType().Name}, HResult={ex.HResult}).");
                    MessageBox.Show(GalneNo.Utilites.UiText.Get("license_local_save_error") + GalneNo.Utilites.UiText.Get("license_bound_warning"));
                }
            }
            else
            {
                onLic(0, resp.error_descr);
                Close();
                return;
            }
        }

        /// <summary>
        /// The codes map as in the trial reminder: failures show a resource text followed by err
        /// and shut down, 1 confirms activation and restarts, and unknown codes are only logged.
        /// Here, code 3 shows a plain message box instead of a trial dialog.
        /// </summary>
        private void onLic(int ans, string err = "")
        {
            Log.Write($"OnLic result: {ans}");
            switch (ans)
            {
                case -1:
                    MessageBox.Show((Application.Current.Resources["msgb_errlic5"] as string) + err);
                    Application.Current.Shutdown();
                    break;
                case 0:
                    MessageBox.Show(err);
                    Application.Current.Shutdown();
                    break;
                case 1:
                    var lf = new WLicenseActivated();
                    lf.Owner = this;
                    lf.ShowDialog();
                    start_page.RestartApp();
                    break;
                case 2:
                    MessageBox.Show(Application.Current.Resources["msgb_errlic8"] as string);
                    Application.Current.Shutdown();
                    break;
                case 3:
                    // The trial length sits between two text fragments; a missing fragment becomes
                    // an empty string in the concatenation.
                    MessageBox.Show((Application.Current.Resources["msgb_errlic9_1"] as string) + start_page.TIME_TRIAL + (Application.Current.Resources["msgb_errlic9_2"] as string));
                    start_page.RestartApp();
                    break;
                case -2:
                    MessageBox.Show((Application.Current.Resources["msgb_errlic3"] as string) + err);
                    Application.Current.Shutdown();
                    break;
                case -11:
                    //Хост не доступен
                    MessageBox.Show((Application.Current.Resources["msgb_errlic4"] as string) + err);
                    Application.Current.Shutdown();
                    break;
                default:
                    break;
            }
        }

        private void form_Click(object sender, RoutedEventArgs e)
        {
            var activeform = new WActivateOffline();
            activeform.ShowDialog();
        }
    }
}
