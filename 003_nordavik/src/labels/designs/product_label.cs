/*
 * Draws a product sticker on a background task: the logo_header image with an address block, a
 * rule, the logo_ce image, art and serial lines, a Code 39 of the serial, an optional rating line
 * and a manufacture-date line. Its height is computed before drawing, using a throwaway bitmap to
 * measure the fonts at the final resolution. Only the serial barcode is added to the shared lists.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;

namespace nordavik.labels.designs
{
    class product_label : label
    {
        code39 SerialNo;

        private string _artNumber = "";
        private string _serialNumber = "";
        private string _powerrating = " ";
        public product_label(string artNumber, string SerialNumber, string powerrating)
        {

            _artNumber = artNumber;
            _serialNumber = SerialNumber;
            _powerrating = powerrating;
            SerialNo = new code39();

            Task thread_work = new Task(() => generate_thread(), TaskCreationOptions.LongRunning);
            thread_work.Start();
        }
        private void generate_thread()
        {
            try
            {
                using Bitmap SerialNoBmp = SerialNo.get(_serialNumber);
                // ResourceManager returns null for a missing name. The Width reads below then
                // throw, and the exception is logged, so ready() stays false.
                Bitmap Logoimage = (Bitmap)Properties.Resources.ResourceManager.GetObject("logo_header");
                Bitmap CEImage = (Bitmap)Properties.Resources.ResourceManager.GetObject("logo_ce");
                using Font small_Arialfont = new Font("Microsoft Sans Serif", 4.25F);
                using Font nicefont = new Font("Arial", 5);
                using Font niceboldfont = new Font("Arial", 8, FontStyle.Bold);
                String date = DateTime.Now.ToString("yyyy-MMM", new CultureInfo("en-US")).ToUpper();

                // A temporary bitmap at the final 2000 dpi, so text can be measured before the
                // real size is known.
                result = new Bitmap(100, 100);
                result.SetResolution(2000F, 2000F);

                int logo_width = Logoimage.Width;
                int logo_height = Logoimage.Height;

                // 6000 * 0.67 = 4020 pixels wide, as on the other stickers. The height is the Code
                // 39 bitmap's 900.
                int width = Convert.ToInt32(SerialNoBmp.Width * 0.67);
                int height = SerialNoBmp.Height;

                int nicefonttextHeight, small_Arialfonttextheight;
                using (Graphics measure = Graphics.FromImage(result))
                {
                    nicefonttextHeight = (int)Math.Ceiling(measure.MeasureString("A", nicefont).Height);
                    small_Arialfonttextheight = (int)Math.Ceiling(measure.MeasureString("A", small_Arialfont).Height);
                }

                // Sums the logo, fixed gaps and measured lines. Only half of the barcode (450 of
                // 900) is counted, matching the height / 2 advance after it, and two small-font
                // lines cover the rating and date.
                int label_height = (int) Math.Ceiling((double)(logo_height + 5 + 4 + 100 + nicefonttextHeight + 50 + nicefonttextHeight + 150 + (height / 2) + small_Arialfonttextheight + small_Arialfonttextheight + 50));
                result = new Bitmap(width, label_height);
                result.SetResolution(2000F, 2000F);

                using (Graphics graphics = Graphics.FromImage(result))
                {
                    float pos = 0;
                    graphics.DrawImage(Logoimage, new Rectangle(0, (int)pos, logo_width, logo_height));
                    graphics.DrawString("Industrieweg 1\r\nNL-1000 AA Sampletown\r\nwww.quametec.example", small_Arialfont, Brushes.Black, new PointF(2150, pos + 25));
                    // The rule sits 5 pixels under the logo and is 8 pixels thick.
                    pos += logo_height + 5;
                    using (Pen line = new Pen(Brushes.Black, 8))
                        graphics.DrawLine(line, 0, pos, width, pos);

                    pos = pos + 75;
                    // The image is drawn as a square of its own width at x 3100, 10 pixels above
                    // the art line.
                    graphics.DrawImage(CEImage, new Rectangle(3100, (int)pos - 10, CEImage.Width, CEImage.Width));
                    graphics.DrawString("Art. no.:   ", nicefont, Brushes.Black, new PointF(10, pos)); graphics.DrawString(_artNumber, nicefont, Brushes.Black, new PointF(600, pos));
                    // The advance uses the measured art text height plus a 50-pixel gap.
                    pos = pos + graphics.MeasureString(_artNumber, nicefont).Height + 50;

                    graphics.DrawString("Serial no.:  ", nicefont, Brushes.Black, new PointF(10, pos));
                    // The bold value is raised 10 pixels to line up with the regular-size caption.
                    graphics.DrawString(_serialNumber, niceboldfont, Brushes.Black, new PointF(800, pos - 10));
                    // The advance is measured with the regular font even though the value is drawn
                    // bold.
                    pos = pos + graphics.MeasureString(_serialNumber, nicefont).Height + 100;

                    graphics.DrawImage(SerialNoBmp, new Rectangle(10, (int)pos, width, height));
                    barcode_coordinate_list.Add(new barcode_coordinates { x = 10, y = (int)pos }); string_list.Add(_serialNumber);
                    // The next line begins 900 / 2 - 25 = 425 pixels below the barcode's top,
                    // inside the barcode bitmap.
                    pos = pos + (height / 2) - 25;

                    // An empty rating skips its line and moves the date up. A null rating throws
                    // here and is logged.
                    if (_powerrating.Length > 0)
                    {
                        graphics.DrawString(_powerrating, small_Arialfont, Brushes.Black, new PointF(10, pos));
                        pos = pos + graphics.MeasureString(_powerrating, small_Arialfont).Height;
                    }

                    graphics.DrawString("Manufact.: " + date, small_Arialfont, Brushes.Black, new PointF(10, pos));
                    graphics.DrawString("Made in The Netherlands", small_Arialfont, Brushes.Black, new PointF(1900, pos));
                    pos = pos + graphics.MeasureString(_powerrating, small_Arialfont).Height;
                }
                // Reached only if every draw succeeded. Otherwise ready() stays false.
                generated = true;
            }
            catch (Exception ex)
            {
                new app_logger("application").exception("product_label.cs", ex);
            }
        }
    }
}
