/*
 * Shows the edited label's settings in a window and writes them back on OK. The constructor fills
 * the boxes from the given values, turning canvas lengths into millimetres by dividing by
 * PreviewElement.K. Ok_Click parses every box, multiplies lengths by K again and stores all the
 * values in PreviewElement.pelem. The document is changed only after every box has passed its
 * check.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using c_reader;

namespace GalneNo
{
    /// <summary>
    /// Label settings: size, sheet layout (columns, rows, margins), barcode module width and the
    /// printer's method, density, speed and direction. Lengths are shown in mm and kept in canvas
    /// units; OK writes them into the edited document.
    /// </summary>
    public partial class Settings : Window
    {
        /// <summary>
        /// When true, OK also sets the document's changed flag.
        /// </summary>
        private readonly bool editing;

        public Settings(double width, double height, double barWidth, int burn, int r, int speed, bool? thermo, bool editing,
            int columns, int rows, double marginLeft, double marginTop, double marginLeft2, bool fnc1, bool circle, double cornerRadius)
        {
            InitializeComponent();
            this.editing = editing;
            Owner = MainWindow.mw;
            LabelName.Text = PreviewElement.pelem.Name;
            WidthMm.Text = Mm(width);
            HeightMm.Text = Mm(height);
            BarWidth.Text = barWidth.ToString("0.##", CultureInfo.InvariantCulture);
            Burn.Text = burn.ToString(CultureInfo.InvariantCulture);
            R.Text = r.ToString(CultureInfo.InvariantCulture);
            Speed.Text = speed.ToString(CultureInfo.InvariantCulture);
            // Index 0 means false, 1 means true and 2 means null (no method chosen).
            Thermo.SelectedIndex = thermo == null ? 2 : thermo.Value ? 1 : 0;
            Columns.Text = columns.ToString(CultureInfo.InvariantCulture);
            Rows.Text = rows.ToString(CultureInfo.InvariantCulture);
            MarginLeft.Text = Mm(marginLeft);
            MarginTop.Text = Mm(marginTop);
            MarginLeft2.Text = Mm(marginLeft2);
            Fnc1.IsChecked = fnc1;
            Circle.IsChecked = circle;
            AutoFit.IsChecked = PreviewElement.pelem.AutoFitText;
            Corner.Text = Mm(cornerRadius);
        }

        /// <summary>
        /// Canvas units to millimetres with at most two decimals: 12.5 mm shows as "12.5", and 10
        /// mm as "10".
        /// </summary>
        private static string Mm(double canvasUnits) => (canvasUnits / PreviewElement.K).ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// A comma is read as the decimal point, so "2,5" gives 2.5. The check fails on text that
        /// is not a number and on values below min.
        /// </summary>
        private static bool Number(TextBox box, double min, out double value) =>
            double.TryParse(box.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value >= min;

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // All boxes are checked before any value is written, so a bad entry leaves the
            // document as it was.
            if (!Number(WidthMm, 1, out double w) || !Number(HeightMm, 1, out double h) || !Number(BarWidth, 0.1, out double bar)
                || !Number(Burn, 0, out double burn) || !Number(R, 0, out double r) || !Number(Speed, 1, out double speed)
                || !Number(Columns, 1, out double columns) || !Number(Rows, 1, out double rows)
                || !Number(MarginLeft, 0, out double ml) || !Number(MarginTop, 0, out double mt) || !Number(MarginLeft2, 0, out double ml2)
                || !Number(Corner, 0, out double corner))
            {
                MessageBox.Show(this, "Проверьте значения: размеры не меньше 1 мм, остальные числа не отрицательные.", Title);
                return;
            }
            var doc = PreviewElement.pelem;
            // A blank name keeps the current name.
            doc.Name = string.IsNullOrWhiteSpace(LabelName.Text) ? doc.Name : LabelName.Text.Trim();
            doc.PreviewWidth = w * PreviewElement.K;
            doc.PreviewHeight = h * PreviewElement.K;
            doc.BarWidth = bar;
            // Whole-number settings are cut, not rounded: a Burn of "3.7" is stored as 3.
            doc.Burn = (int)burn;
            doc.R = (int)r;
            doc.Speed = (int)speed;
            doc.thermo = Thermo.SelectedIndex == 2 ? null : Thermo.SelectedIndex == 1;
            doc.Ncolumns = (int)columns;
            doc.Nrows = (int)rows;
            doc.marginLeft = ml * PreviewElement.K;
            doc.marginTop = mt * PreviewElement.K;
            doc.marginLeft2 = ml2 * PreviewElement.K;
            doc.fnc1 = Fnc1.IsChecked == true;
            doc.circle = Circle.IsChecked == true;
            doc.AutoFitText = AutoFit.IsChecked == true;
            // Runs after the new size and the auto-fit flag are both set.
            doc.RefreshAutoFitText();
            // A round label takes half its shorter side as radius and ignores the Corner box. A 40
            // x 30 mm circle label gets a 15 mm radius in canvas units.
            doc.CornerRadius = doc.circle ? Math.Min(doc.PreviewWidth, doc.PreviewHeight) / 2 : corner * PreviewElement.K;
            if (editing) doc.changed = true;
            DialogResult = true;
        }
    }
}
