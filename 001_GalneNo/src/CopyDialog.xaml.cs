using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using iText.Kernel.Geom;

namespace GalneNo
{
    /// <summary>
    /// Settings of a print to a PDF file: copies, the page (A4, or 0 x 0 for a page of the label's
    /// own size), the margin in mm from the page's left and top edges, whether the label's border is
    /// drawn, and the resolution of the label image.
    /// </summary>
    public partial class CopyDialog : Window
    {
        private Tuple<int, PageSize, bool, float, int> answer;

        public CopyDialog()
        {
            InitializeComponent();
        }

        /// <summary>The chosen settings, or null when the dialog is cancelled.</summary>
        public static Tuple<int, PageSize, bool, float, int> ShowCopyDialog()
        {
            var dialog = new CopyDialog { Owner = MainWindow.mw };
            dialog.ShowDialog();
            return dialog.answer;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (!int.TryParse(Copies.Text, out int copies) || copies < 1
                || !float.TryParse(Fields.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float fields) || fields < 0)
            {
                MessageBox.Show(this, "Копий: 1 и больше, поля: 0 мм и больше", Title);
                return;
            }
            PageSize page = Page.SelectedIndex == 0 ? PageSize.A4 : new PageSize(0, 0);
            int dpi = int.Parse((string)((ComboBoxItem)Dpi.SelectedItem).Content);
            answer = Tuple.Create(copies, page, Border.IsChecked == true, fields, dpi);
            DialogResult = true;
        }
    }
}
