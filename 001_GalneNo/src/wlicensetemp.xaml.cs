/*
 * A trial request dialog that checks the entered email and asks the license server for a trial on
 * a worker thread. The request also carries the name, phone and the equipment values passed to the
 * constructor. If the response has error "0", it goes to onLicEvent and the window closes. On
 * failure the user sees the server's description or a fallback message, and the window stays open
 * so the form can be corrected. The LicenseUi busy flag stops overlapping requests from the button
 * and Ctrl+Enter.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GalneNo.Utilites;

namespace GalneNo
{
    /// <summary>
    /// Логика взаимодействия для license.xaml
    /// </summary>
    public partial class WlicenseTemp : Window
    {
        public const string NULL = null;

        /// <summary>
        /// These values are forwarded unchanged into the trial request as equipment type, device
        /// id, version and OS.
        /// </summary>
        public string te;
        public string id;
        public string sv;
        public string oss;
        
        /// <summary>
        /// Here the mode only picks the button caption and the window title.
        /// </summary>
        private int TYPE;
        public WlicenseTemp(int type, string Ete, string Eid, string Esv, string Eoss)
        {
            InitializeComponent();
            // The subtitle shows the trial length from start_page.TIME_TRIAL together with its
            // matching day label.
            TrialSubtitle.Text = UiText.Format("trial_duration",
                start_page.TIME_TRIAL,
                LicenseUi.DaysLabel(start_page.TIME_TRIAL));
            te = Ete;
            id = Eid;
            sv = Esv;
            oss = Eoss;
            TYPE = type;
            if (TYPE == 0 || TYPE == 2 || TYPE == 4) addos_Copy.Content = (Application.Current.Resources["btn_make"] as string);
            else addos_Copy.Content = (Application.Current.Resources["btn_activate"] as string);
            if (TYPE == 2 || TYPE == 3 || TYPE == 5)
                Title = UiText.Get("license_remove");
        }

        void SetupUsersPermission()
        {

        }

        public delegate void ChooseLic(WpfUtils.JsonResponse a);
        public event ChooseLic onLicEvent;
        public delegate void ChooseLicOffline(string a);
        public event ChooseLicOffline onLicEventOffline;

        void AddOS()
        {
        }

        private async void ok_Click(object sender, RoutedEventArgs e)
        {
            // Submission needs the personal-data box to be ticked; an unset (null) tri-state value
            // counts as unticked.
            if (LicenseUi.GetIsBusy(this) ||
                cb_personalData.IsChecked != true)
            {
                return;
            }

            string address = email.Text.Trim();
            try
            {
                var mail = new System.Net.Mail.MailAddress(address);
                if (mail.Address != address || !mail.Host.Contains("."))
                {
                    throw new FormatException();
                }
            }
            catch (FormatException)
            {
                MessageBox.Show(this,
                    UiText.Get("trial_email_invalid"));
                email.Focus();
                return;
            }

            string name = fio.Text.Trim();
            string telephone = phone.Text.Trim();

            LicenseUi.SetIsBusy(this, true);
            IsEnabled = false;
            addos_Copy.Content = UiText.Get("license_activating");
            try
            {
            // The security value is empty, the email goes in as the email argument and the phone
            // as the phone argument, and the salt is empty.
            var d = await Task.Run(() => RequestDns("", WpfUtils.GL, te, name,
                address, telephone, id, sv, oss, ""));
                // A null response or any error other than "0" counts as failure; d?.error_descr
                // still works when d is null, falling back to the connection-error text.
                if (d == null || d.error != "0")
                {
                    MessageBox.Show(this,
                        string.IsNullOrWhiteSpace(d?.error_descr)
                            ? UiText.Get("trial_connection_error")
                            : d.error_descr);
                    return;
                }

                // The busy flag is cleared before Close; the finally block then resets it and the
                // caption once more.
                onLicEvent?.Invoke(d);
                LicenseUi.SetIsBusy(this, false);
                Close();
            }
            catch (Exception exception)
            {
                // Only the exception's type name and HResult are logged.
                Log.Write($"Trial request failed: {exception.GetType().Name}, HResult={exception.HResult}");
                MessageBox.Show(this, UiText.Get("trial_error"));
            }
            finally
            {
                // The caption is always reset to the "activate" text rather than to a saved
                // earlier value.
                addos_Copy.Content = UiText.Get("btn_activate");
                IsEnabled = true;
                LicenseUi.SetIsBusy(this, false);
            }
        }

        public WpfUtils.JsonResponse RequestDns(
                        string sec,
                        string auth,
                        string te,
                        string name,
                        string email,
                        string phone,
                        string id,
                        string ver,
                        string os,
                        string salt)
        {
            // The status filled in by reference is discarded.
            string status = null;
            return WpfUtils.GetLicFromServerTemp(sec, auth, te, name, email, phone, id, ver, os, salt, ref status);
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) Close();
            if (e.Key == Key.Enter) AddOS();
        }

        private void _this_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Enter submits only while the button is enabled.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                if (Keyboard.IsKeyDown(Key.Enter))
                {
                    if (addos_Copy.IsEnabled) ok_Click(null, null);
                }
            }
        }

    }
}
