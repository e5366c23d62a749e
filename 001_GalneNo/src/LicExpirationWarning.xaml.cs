/*
 * Shows a window warning that a license runs out in a given number of days. The constructor fills
 * DaysRemaining, DaysLabel and Message before InitializeComponent, so they already hold values
 * when the window's markup loads. It picks the day word by the count's grammar and picks the trial
 * or the regular template. Then it formats the count and the word into that template. The buttons
 * open the pricing page in the browser, close the window, or open the activation-method dialog as
 * a modal owned by this window.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace GalneNo
{
    public partial class LicExpirationWarning : Window
    {
        private const string RenewalUrl = "https://vendor.example/prices/";

        public int DaysRemaining { get; }
        public string DaysLabel { get; }
        public string Message { get; }

        public LicExpirationWarning(int daysRemaining, bool isTrialLicense)
        {
            DaysRemaining = daysRemaining;
            // If the resource is missing or is not a string, a built-in word is used.
            DaysLabel = Application.Current.Resources[GetDaysResourceKey(daysRemaining)] as string ?? "дней";
            string messageKey = isTrialLicense ? "licwarn_trial_message" : "licwarn_message";
            string messageTemplate = Application.Current.Resources[messageKey] as string
                ?? "Ваша лицензия заканчивается через {0} {1}, продлите заранее, чтобы продолжить работать в программе!";
            Message = string.Format(messageTemplate, daysRemaining, DaysLabel);
            InitializeComponent();
        }

        private static string GetDaysResourceKey(int days)
        {
            // Outside Russian, only singular and plural are distinguished, and both 1 and -1 take
            // the singular.
            if (App.Language.TwoLetterISOLanguageName != "ru")
            {
                return Math.Abs(days) == 1 ? "licwarn_day" : "licwarn_days";
            }

            int absDays = Math.Abs(days);
            int mod10 = absDays % 10;
            int mod100 = absDays % 100;
            // Russian forms: 11–14 take the plural. Otherwise a last digit of 1 takes the singular
            // (21), 2–4 take the "few" form (23), and the rest take the plural (25; 112 has mod100
            // 12, so it is plural).
            if (mod100 >= 11 && mod100 <= 14) return "licwarn_days";
            return mod10 == 1 ? "licwarn_day" : mod10 is > 1 and < 5 ? "licwarn_days_few" : "licwarn_days";
        }

        private void Renew_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = RenewalUrl, UseShellExecute = true });
                // The window closes only after the browser start succeeds; on failure the
                // exception is logged and the window stays open.
                Close();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ActivationMethod_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new WActivationMethod { Owner = this };
            dlg.ShowDialog();
        }
    }
}
