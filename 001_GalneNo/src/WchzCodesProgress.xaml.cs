using System.ComponentModel;
using System.Windows;
using GalneNo.Utilites;

namespace GalneNo
{
    /// <summary>Progress of loading marking codes of the chosen orders; Complete shows the count and lets the window close.</summary>
    public partial class WchzCodesProgress : Window, INotifyPropertyChanged
    {
        private string summaryText, statusText;
        private double progressValue;

        public event PropertyChangedEventHandler PropertyChanged;

        public WchzCodesProgress()
        {
            InitializeComponent();
            DataContext = this;
        }

        public string SummaryText { get => summaryText; set { summaryText = value; Changed(nameof(SummaryText)); } }
        public string StatusText { get => statusText; set { statusText = value; Changed(nameof(StatusText)); } }
        public double ProgressValue { get => progressValue; set { progressValue = value; Changed(nameof(ProgressValue)); } }

        public void Complete(int loadedCount)
        {
            ProgressValue = 100;
            StatusText = UiText.Format("chz_saved_count", loadedCount);
            CloseButton.IsEnabled = true;
        }

        private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
