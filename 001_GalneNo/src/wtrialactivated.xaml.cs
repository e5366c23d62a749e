/*
 * A trial confirmation window whose message gives the days left: LicenseUi.TrialDaysRemaining when
 * start_page.date_exp has a value, otherwise the full start_page.TIME_TRIAL.
 */
using System.Windows;

namespace GalneNo
{
    public partial class WTrialActivated : Window
    {
        public WTrialActivated()
        {
            InitializeComponent();
            var days = start_page.date_exp.HasValue
                ? LicenseUi.TrialDaysRemaining
                : start_page.TIME_TRIAL;
            // The day count and its DaysLabel are passed as format arguments 0 and 1.
            SuccessMessage.Text = string.Format(
                FindResource("trial_activated_message") as string,
                days,
                LicenseUi.DaysLabel(days));
        }

        private void Restart_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
