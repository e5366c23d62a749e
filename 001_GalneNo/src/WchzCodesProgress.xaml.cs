using System.ComponentModel;
using System.Windows;
using GalneNo.Utilites;

namespace GalneNo
{
    /// <summary>
    /// Progress of a code download over several orders (Wchz_orders): the summary, the order being
    /// fetched and the share of orders done. It closes by itself only on failure; after Complete it
    /// shows how many codes were stored and waits for OK.
    /// </summary>
    public partial class WchzCodesProgress : Window, INotifyPropertyChanged
    {
        private string summaryText = "", statusText = "";
        private double progressValue;

        public event PropertyChangedEventHandler PropertyChanged;

        public WchzCodesProgress()
        {
            InitializeComponent();
        }

        public string SummaryText { get => summaryText; set { summaryText = value ?? ""; OnPropertyChanged(nameof(SummaryText)); } }
        public string StatusText { get => statusText; set { statusText = value ?? ""; OnPropertyChanged(nameof(StatusText)); } }
        /// <summary>Percent of the orders done, 0 to 100.</summary>
        public double ProgressValue { get => progressValue; set { progressValue = value; OnPropertyChanged(nameof(ProgressValue)); } }

        public void Complete(int loadedCount)
        {
            ProgressValue = 100;
            StatusText = UiText.Format("chz_saved_count", loadedCount);
            CloseButton.IsEnabled = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
