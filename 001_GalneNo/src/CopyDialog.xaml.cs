using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using iText.Kernel.Geom;

namespace GalneNo
{
    /// <summary>
    /// Settings of printing to a PDF file: copies, page (the label's own size, given as 0 x 0, or
    /// A4), margin in mm, resolution and whether the label outline is drawn.
    /// </summary>
    public partial class CopyDialog : Window
    {
        private Tuple<int, PageSize, bool, float, int> result;

        public CopyDialog()
        {
            InitializeComponent();
        }

        /// <summary>The chosen settings, or null when the dialog is cancelled.</summary>
        public static Tuple<int, PageSize, bool, float, int> ShowCopyDialog()
        {
            var dialog = new CopyDialog { Owner = Application.Current?.MainWindow };
            return dialog.ShowDialog() == true ? dialog.result : null;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (!int.TryParse(Copies.Text, out int copies) || copies < 1
                || !float.TryParse(Fields.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float fields) || fields < 0)
            {
                MessageBox.Show(this, "Копий: 1 и больше, поля: 0 и больше.", Title);
                return;
            }
            PageSize page = Page.SelectedIndex == 1 ? PageSize.A4 : new PageSize(0, 0);
            int dpi = int.Parse((string)((ComboBoxItem)Dpi.SelectedItem).Content, CultureInfo.InvariantCulture);
            result = Tuple.Create(copies, page, Border.IsChecked == true, fields, dpi);
            DialogResult = true;
        }
    }
}
