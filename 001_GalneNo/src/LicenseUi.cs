/*
 * Attached properties for WPF license windows, plus helpers those windows share. Setting Enabled
 * to true on a Window adds handlers for three routed commands (close, open the shop page, open the
 * privacy page), makes Enter close the window and cancels closing while IsBusy is true. The
 * helpers pick the word for a day count, compute remaining trial days, open a URL in the default
 * browser and run the paid activation flow: key dialog, saving the license, a confirmation window,
 * then a restart.
 */
using System;
using System.Windows;
using System.Windows.Input;
using GalneNo.Utilites;

namespace GalneNo
{
    /// <summary>Attached behavior for license windows: close/shop/privacy commands, Enter closes the window, the busy flag blocks closing.</summary>
    public static class LicenseUi
    {
        public const string ShopUrl = "https://labelvendor.example/prices/";
        public const string PrivacyUrl = "https://labelvendor.example/politika-obrabotki-personalnykh-dannykh.php";

        public static readonly RoutedCommand CloseCommand = new RoutedCommand();
        public static readonly RoutedCommand ShopCommand = new RoutedCommand();
        public static readonly RoutedCommand PrivacyCommand = new RoutedCommand();

        /// <summary>
        /// Its change callback, Configure, does all the wiring.
        /// </summary>
        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(LicenseUi),
                new PropertyMetadata(false, Configure));

        /// <summary>
        /// Read when closing and on Enter, so it can be switched while the window is open.
        /// </summary>
        public static readonly DependencyProperty IsBusyProperty =
            DependencyProperty.RegisterAttached("IsBusy", typeof(bool), typeof(LicenseUi), new PropertyMetadata(false));

        public static void SetEnabled(DependencyObject target, bool value) => target.SetValue(EnabledProperty, value);
        public static bool GetEnabled(DependencyObject target) => (bool)target.GetValue(EnabledProperty);
        public static void SetIsBusy(DependencyObject target, bool value) => target.SetValue(IsBusyProperty, value);
        public static bool GetIsBusy(DependencyObject target) => (bool)target.GetValue(IsBusyProperty);

        private static void Configure(DependencyObject target, DependencyPropertyChangedEventArgs args)
        {
            // Only a Window set to true is configured; setting Enabled to false later leaves the
            // added handlers in place.
            if (!(target is Window window) || !(bool)args.NewValue) return;

            window.CommandBindings.Add(new CommandBinding(CloseCommand, (s, e) => window.Close()));
            window.CommandBindings.Add(new CommandBinding(ShopCommand, (s, e) => OpenUrl(window, ShopUrl)));
            window.CommandBindings.Add(new CommandBinding(PrivacyCommand, (s, e) => OpenUrl(window, PrivacyUrl)));

            // CloseCommand and Enter both go through Close, so this one check blocks all three
            // ways of closing while busy.
            window.Closing += (s, e) => { if (GetIsBusy(window)) e.Cancel = true; };
            // PreviewKeyDown sees Enter before the focused control does; marking it handled keeps
            // the control from also acting on it.
            window.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter && !GetIsBusy(window))
                {
                    window.Close();
                    e.Handled = true;
                }
            };
            // WorkArea excludes the taskbar, so a tall window is kept within the visible screen.
            window.Loaded += (s, e) => window.MaxHeight = SystemParameters.WorkArea.Height;
        }

        /// <summary>
        /// Russian uses three word forms: 1, 21 → "день"; 2, 3, 24 → "дня"; 5, 11, 12, 111 →
        /// "дней", since 11 to 14 take the last form whatever their last digit. Other languages use
        /// a resource string, with an English fallback. Negative counts use their absolute value.
        /// </summary>
        public static string DaysLabel(int days)
        {
            int n = Math.Abs(days);
            if (App.Language.TwoLetterISOLanguageName != "ru")
            {
                string key = n == 1 ? "licwarn_day" : "licwarn_days";
                string key_resource = Application.Current.TryFindResource(key) as string;
                if (key_resource == null)
                    key_resource = n == 1 ? "day" : "days";
                return key_resource;
            }
            if (n % 100 >= 11 && n % 100 <= 14) return "дней";
            if (n % 10 == 1) return "день";
            if (n % 10 >= 2 && n % 10 <= 4) return "дня";
            return "дней";
        }

        public static int TrialDaysRemaining
        {
            get
            {
                // With no expiry date the trial counts as zero days.
                if (!start_page.date_exp.HasValue) return 0;
                // A part day counts as a whole one: 1.2 days left gives 2; a date already passed
                // gives a negative number, clamped to 0.
                return Math.Max(0, (int)Math.Ceiling((start_page.date_exp.Value - DateTime.Now).TotalDays));
            }
        }

        public static void OpenUrl(Window owner, string url)
        {
            try
            {
                // UseShellExecute lets the shell open the URL in the default browser instead of
                // treating it as a program path.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                MessageBox.Show(owner, UiText.Get("browser_error"));
            }
        }

        /// <summary>Opens the activation form and, if the key is accepted, installs the license and starts the program.</summary>
        public static void ActivatePaid(Window owner)
        {
            WpfUtils.JsonResponse response = null;
            Wlicense dialog = new Wlicense(1, WpfUtils.JSON_TE_UNILABEL, start_page.GUID_OS, start_page.SOFT_VER, start_page.OS_SOFT, "");
            dialog.Owner = owner;
            // The dialog reports its server response through this event; response stays null if
            // the dialog closes without one.
            dialog.onLicEvent += (value) => response = value;
            dialog.ShowDialog();

            // Only an error code of "0" continues; anything else leaves the current license
            // unchanged.
            if (response == null || response.error != "0") return;

            try
            {
                license.SavePaidLicense(response);
                license.SaveMaskedActiveLicenseKey(dialog.EnteredLicenseKey);
            }
            catch (System.IO.InvalidDataException ex)
            {
                // Only the exception type and HResult are logged, not the key.
                Log.Write($"License activation: rejected ({ex.GetType().Name}, HResult={ex.HResult}).");
                MessageBox.Show(owner, UiText.Get("license_wrong_machine"));
                return;
            }
            catch (Exception ex)
            {
                Log.Write($"License saving failed: {ex.GetType().Name}, HResult={ex.HResult}");
                MessageBox.Show(owner, UiText.Get("license_local_save_error") + UiText.Get("license_bound_warning"));
                return;
            }

            // The restart comes after the confirmation window closes, so the program starts again
            // with the saved license.
            WLicenseActivated activated = new WLicenseActivated();
            activated.Owner = owner;
            activated.ShowDialog();
            start_page.RestartApp();
        }
    }
}
