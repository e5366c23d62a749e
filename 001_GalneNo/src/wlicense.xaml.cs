/*
 * A WPF dialog that takes a license key, a security value and a name, and then either activates
 * online or builds a JSON request for offline use. The mode comes in as an integer in the
 * constructor. Modes 1 and 3 call the license server on a worker thread and pass the response to
 * onLicEvent. Modes 0 and 2 serialize a WpfUtils.JsonMsg and pass the string to onLicEventOffline.
 * ok_Click blocks re-entry through the LicenseUi busy flag and disables the window while
 * SubmitAsync runs; SubmitAsync closes the window when it reaches its end, so callers must
 * subscribe before showing it.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using WinMessageBox = System.Windows.MessageBox;
using GalneNo.Utilites;
using Newtonsoft.Json;

namespace GalneNo
{
    /// <summary>
    /// Логика взаимодействия для license.xaml
    /// </summary>
    public partial class Wlicense : Window
    {
        public const string NULL = null;

        /// <summary>
        /// Set to the trimmed key text in SubmitAsync before any request is made, so the caller can
        /// read it after the dialog closes.
        /// </summary>
        public string EnteredLicenseKey { get; private set; }
        /// <summary>
        /// These four values are passed unchanged into every request as the equipment type, device
        /// id, version and OS.
        /// </summary>
        public string te;
        public string id;
        public string sv;
        public string oss;
        
        /// <summary>
        /// Mode chosen by the caller: 0 and 1 send WpfUtils.GL as the authorize value, 2 and 3 send
        /// WpfUtils.PL; 0 and 2 work offline, 1 and 3 online; other values reach neither branch of
        /// SubmitAsync.
        /// </summary>
        private int TYPE;
        /// <summary>
        /// The optional ID argument prefills the name box c_name, not the key box.
        /// </summary>
        public Wlicense(int type, string Ete, string Eid, string Esv, string Eoss, string ID = "")
        {
            InitializeComponent();
            c_name.Text = ID;
            te = Ete;
            id = Eid;
            sv = Esv;
            oss = Eoss;
            TYPE = type;
            // Offline-style modes get the "make" caption and the rest get "activate"; mode 0 then
            // replaces this caption again below.
            if (TYPE == 0 || TYPE == 2 || TYPE == 4) addos_Copy.Content = (Application.Current.Resources["btn_make"] as string);
            else addos_Copy.Content = (Application.Current.Resources["btn_activate"] as string);
            if (TYPE == 2 || TYPE == 3 || TYPE == 5)
                Title = UiText.Get("license_remove");
            // Mode 0 retitles the window as a request-file step, replaces the icon with an inline
            // path geometry and hides the Purchase button.
            if (TYPE == 0)
            {
                Title = ActivationTitle.Text = UiText.Get("license_request_file");
                ActivationGlyph.Data = Geometry.Parse("M5,3H14L19,8V21H5Z M14,3V8H19 M12,10V17 M9,14L12,17L15,14");
                ActivationSubtitle.Text = UiText.Get("license_offline_step");
                ActivationHint.Text = UiText.Get("license_request_hint");
                addos_Copy.Content = UiText.Get("license_create_file");
                Purchase.Visibility = Visibility.Collapsed;
            }
            // Focus is given to the key box once the window has loaded.
            this.Loaded += (s, e) =>
            {
                c_id.Focus();
            };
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

        /// <summary>
        /// Handles both the button and Ctrl+Enter. Any exception from SubmitAsync or from the event
        /// handlers it calls ends up in the catch blocks here.
        /// </summary>
        private async void ok_Click(object sender, RoutedEventArgs e)
        {
            // The busy flag stops a second submission while a request is still awaited.
            if (LicenseUi.GetIsBusy(this))
            {
                return;
            }

            LicenseUi.SetIsBusy(this, true);
            IsEnabled = false;
            // The caption is saved so that the finally block restores whatever the constructor
            // chose.
            var originalCaption = addos_Copy.Content;
            addos_Copy.Content = TYPE == 0
                ? UiText.Get("license_saving")
                : UiText.Get("license_activating");
            // A cancellation ends quietly with no message. Any other exception is logged by type
            // name and HResult only, and the user sees a mode-specific generic error.
            try
            {
                await SubmitAsync();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                Log.Write($"License request failed: {exception.GetType().Name}, HResult={exception.HResult}");
                WinMessageBox.Show(this, TYPE == 0
                    ? UiText.Get("license_request_save_error")
                    : UiText.Get("license_request_error"));
            }
            finally
            {
                // This runs even when SubmitAsync has already closed the window.
                addos_Copy.Content = originalCaption;
                IsEnabled = true;
                LicenseUi.SetIsBusy(this, false);
            }
        }

        /// <summary>
        /// Moves the blocking server call onto the thread pool so the UI stays responsive;
        /// exceptions thrown there come back at the await.
        /// </summary>
        Task<WpfUtils.JsonResponse> RequestDnsAsync(
            string key, string security, string auth, string equipment,
            string name, string deviceId, string version, string os, string salt)
        {
            return Task.Run(() => RequestDns(key, security, auth, equipment,
                name, deviceId, version, os, salt));
        }

        async Task SubmitAsync()
        {
            if (c_id.Text == null)
            {
                return;
            }
            // A blank or whitespace-only key shows a message and returns without closing the
            // window.
            if (string.IsNullOrWhiteSpace(c_id.Text))
            {
                WinMessageBox.Show(Application.Current.Resources["msgb_errlic13"] as string);
                return;
            }
            // Mode 1 sends this trimmed key, while modes 0, 2 and 3 put c_id.Text as typed into
            // their requests.
            EnteredLicenseKey = c_id.Text.Trim();
            if (TYPE == 0 || TYPE == 1)
            {
                if (TYPE == 1)
                {
                    // The salt is "temp" when the checkbox is ticked and empty otherwise.
                    var d = await RequestDnsAsync(EnteredLicenseKey, pas.Text, WpfUtils.GL, te,
                        c_name.Text, id, sv, oss, cb_temp.IsChecked == true ? "temp" : "");
                    // A null response or a blank error field counts as malformed. "0" means
                    // success; any other code, for example "5" with an empty description, shows
                    // the server's description or the fallback text.
                    if (d == null || string.IsNullOrWhiteSpace(d.error))
                    {
                        WinMessageBox.Show(UiText.Get("license_response_error"));
                        return;
                    }
                    if (d.error != "0")
                    {
                        Log.Write("License activation: rejected by server.");
                        WinMessageBox.Show(string.IsNullOrWhiteSpace(d.error_descr)
                            ? UiText.Get("license_rejected")
                            : d.error_descr);
                        return;
                    }
                    // After the await this runs back on the UI thread, so handlers may touch the
                    // UI.
                    onLicEvent?.Invoke(d);
                }
                else
                {
                    // The offline request carries the same fields as the online call, packed into
                    // one message.
                    var msg = new WpfUtils.JsonMsg
                    {
                        clientId = c_id.Text,
                        security = pas.Text,
                        authorize = WpfUtils.GL,
                        type_equipment = te,
                        name = c_name.Text,
                        id = id,
                        version = sv,
                        os = oss,
                        salt = cb_temp.IsChecked == true ? "temp" : ""
                    };
                    string json = JsonConvert.SerializeObject(msg);
                    onLicEventOffline?.Invoke(json);
                }
            }
            else if (TYPE == 2 || TYPE == 3)
            {
                if (TYPE == 3)
                {
                    // Mode 3 only calls the server if someone is subscribed, and passes the
                    // response on without checking it, even when it is null or an error.
                    if (onLicEvent != null)
                    {
                        onLicEvent(await RequestDnsAsync(c_id.Text, pas.Text, WpfUtils.PL, te,
                            c_name.Text, id, sv, oss, ""));
                    }
                }
                else
                {
                    var msg = new WpfUtils.JsonMsg
                    {
                        clientId = c_id.Text,
                        security = pas.Text,
                        authorize = WpfUtils.PL,
                        type_equipment = te,
                        name = c_name.Text,
                        id = id,
                        version = sv,
                        os = oss,
                        salt = ""
                    };
                    string json = JsonConvert.SerializeObject(msg);
                    onLicEventOffline?.Invoke(json);
                }
            }
            // The busy flag is cleared before closing; ok_Click's finally block clears it again.
            LicenseUi.SetIsBusy(this, false);
            Close();
        }

        /// <summary>
        /// Synchronous call to the server; it blocks its thread until WpfUtils.GetLicFromServer
        /// returns.
        /// </summary>
        public WpfUtils.JsonResponse RequestDns(
                        string c_id,
                        string sec,
                        string auth,
                        string te,
                        string name,
                        string id,
                        string ver,
                        string os,
                        string salt)
        {
            // The status filled in by reference is never read.
            string status = null;
            return WpfUtils.GetLicFromServer(c_id, sec, auth, te, name, id, ver,  os, salt, ref status);
        }

        private void Purchase_Click(object sender, RoutedEventArgs e)
        {
            LicenseUi.OpenUrl(this, LicenseUi.ShopUrl);
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            // Escape closes the window when the key is released.
            if (e.Key == Key.Escape) Close();
            if (e.Key == Key.Enter) AddOS();
        }

        private void _this_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Enter submits only while the button is enabled; ok_Click does not read its null
            // sender or arguments.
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
