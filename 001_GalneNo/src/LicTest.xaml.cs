/*
 * A trial reminder window that the user must dismiss with OK to keep the program running, because
 * any other close shuts the application down. It shows the days left, that count as a percentage
 * of the trial length, and a formatted summary. It opens the pricing page and offers offline
 * activation and online activation through the Wlicense dialog. A successful online response is
 * stored as a paid license together with the masked key. Then onLic turns a result code into a
 * message, a confirmation dialog, a restart or a shutdown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

using GalneNo.Utilites;

namespace GalneNo
{
    public partial class LicTest : Window
    {
        /// <summary>
        /// The Closing handler sets this to true before it calls Shutdown, so its shutdown branch
        /// runs once per window; ok_Click sets it first so that closing skips the shutdown.
        /// </summary>
        private bool allowContinue = false;

        public LicTest()
        {
            InitializeComponent();

            this.Closing += (s, e) =>
            {
                if (!allowContinue)
                {
                    allowContinue = true;
                    Application.Current.Shutdown();
                }
            };
        }

        public int DaysRemaining { get { return LicenseUi.TrialDaysRemaining; } }
        public string DaysLabel { get { return LicenseUi.DaysLabel(DaysRemaining); } }
        /// <summary>
        /// Math.Max keeps the divisor at least 1, and the clamp keeps the result within 0–100.
        /// Example: 7 days left of 30 gives about 23.3.
        /// </summary>
        public double RemainingPercent { get { return Math.Clamp(100d * DaysRemaining / Math.Max(1, start_page.TIME_TRIAL), 0d, 100d); } }
        /// <summary>
        /// The resource template receives {0} the days left, {1} the matching day word and {2} the
        /// full trial length.
        /// </summary>
        public string RemainingText { get { return string.Format((string)FindResource("trial_remaining_message"), DaysRemaining, DaysLabel, start_page.TIME_TRIAL); } }

        private void ActivationMethod_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new WActivationMethod { Owner = this };
            dlg.ShowDialog();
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

        private void rev_click(object sender, RoutedEventArgs e)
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
            Application.Current.Shutdown();
            // The Closing handler sees allowContinue still false here, so it requests shutdown as
            // well.
            this.Close();
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            allowContinue = true;
            this.Close();
        }
        
        private void reqlocal_Click(object sender, RoutedEventArgs e)
        {
            string answer = "";
            var json_n = new UL_LicenseManager.JsonToZaltaFenServer() { guid_pc = "qwas", name_pc = "qwerty" };
            UL_LicenseManager.local_license.GetLicFromZaltaFenServer(json_n, ref answer);
        }

        private void req_Click(object sender, RoutedEventArgs e)
        {
            WpfUtils.JsonResponse? resp = null;
            Wlicense dlg = new Wlicense(1, WpfUtils.JSON_TE_UNILABEL, start_page.GUID_OS, start_page.SOFT_VER, start_page.OS_SOFT, "");
            bool req_get = false;
            // The handler sets req_get directly but writes the response through the UI dispatcher,
            // so resp is assigned on the UI thread.
            dlg.onLicEvent += (m) =>
            {
                req_get = true;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    resp = m;
                });
            };
            dlg.ShowDialog();
            // Three outcomes follow the dialog. With no event at all the user cancelled. An event
            // carrying null is reported as code -11. Otherwise the server's error field decides.
            if (resp == null && req_get == false)
            {
                // пользователь отменил, просто не реагируем
                return;
            }
            if (resp == null)
            {
                onLic(-11);
                Close();
                return;
            }
            if (resp.error.Equals("0"))
            {
                try
                {
                    // The license is saved before the masked key, and onLic(1) runs only if both
                    // saves succeed. If a save throws, the window stays open after the message.
                    license.SavePaidLicense(resp);
                    license.SaveMaskedActiveLicenseKey(dlg.EnteredLicenseKey);
                    onLic(1);
                    Close();
                }
                catch (InvalidDataException ex)
                {
                    Log.Write($"License activation from trial reminder: rejected ({ex.GetType().Name}, HResult={ex.HResult}).");
                    MessageBox.Show(UiText.Get("license_wrong_machine"));
                }
                catch (Exception ex)
                {
                    Log.Write($"License activation from trial reminder: saving failed ({ex.GetType().Name}, HResult={ex.HResult}).");
                    MessageBox.Show(UiText.Get("license_local_save_error") + UiText.Get("license_bound_warning"));
                }
            }
            else
            {
                // For a non-zero error, onLic(0) shows the server's description and shuts the
                // application down.
                onLic(0, resp.error_descr);
                Close();
                return; 
            }
        }

        /// <summary>
        /// Logs the code, then acts on it. Codes 1 and 3 show a confirmation dialog owned by this
        /// window and restart the program. Codes 0, -1, -2, 2 and -11 show a message and shut down,
        /// and other codes do nothing more. In this class only -11, 0 and 1 are passed in.
        /// </summary>
        private void onLic(int ans, string err = "")
        {
            Log.Write($"OnLic result: {ans}");
            switch (ans)
            {
                case -1:
                    // If the resource is missing, the as-cast yields null, and concatenation then
                    // shows only err.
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
                    var trial_msg = new WTrialActivated();
                    trial_msg.Owner = this;
                    trial_msg.ShowDialog();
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
            // Unlike the activation-method dialog, this form is shown modally without an owner.
            activeform.ShowDialog();
        }
    }
}
