using System;
using System.Windows;

namespace GalneNo
{
    /// <summary>
    /// Asks which table rows to print: rows are shown 1..count; the answer is the 0-based range
    /// [first, last) of rows, and (0, 0) when the dialog is cancelled.
    /// </summary>
    public partial class Wchoise_range : Window
    {
        public delegate void ChooseRangeEvent(Tuple<int, int> range);
        public event ChooseRangeEvent onRangeChosen;

        private readonly int min, max;
        private bool answered;

        public Wchoise_range(int min, int max)
        {
            InitializeComponent();
            this.min = min;
            this.max = max;
            Info.Text = $"{min + 1} – {max}";
            From.Text = (min + 1).ToString();
            To.Text = max.ToString();
            Closed += (_, _) => { if (!answered) onRangeChosen?.Invoke(Tuple.Create(0, 0)); };
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (!int.TryParse(From.Text, out int first) || !int.TryParse(To.Text, out int last)
                || first < min + 1 || last > max || first > last)
            {
                MessageBox.Show(this, $"{min + 1} – {max}", Title);
                return;
            }
            answered = true;
            onRangeChosen?.Invoke(Tuple.Create(first - 1, last));
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
