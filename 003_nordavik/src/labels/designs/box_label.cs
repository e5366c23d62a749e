/*
 * Draws a box sticker on a background task: an art number line and its Code 39, then a serial line
 * and its Code 39, then a comment. The bitmap height is worked out first from the two barcode
 * heights and a measured text height. Both barcode positions and their strings are appended in the
 * same order to the shared lists. Callers poll ready() before reading them.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
namespace nordavik.labels.designs
{
    class box_label : label
    {
        private code39 ArtNo,SerialNo;

        private string _artNumber = "";
        private string _serialNumber = "";
        private string _comment = "";
        public box_label(string artNumber, string SerialNumber,string comment)
        {
            _artNumber = artNumber;
            _serialNumber = SerialNumber;
            _comment = comment;

            ArtNo = new code39();
            SerialNo = new code39();

            Task thread_work = new Task(() => generate_thread(), TaskCreationOptions.LongRunning);
            thread_work.Start();
        }

        private void generate_thread()
        {
            try
            {
                using Bitmap ArtNoBmp = ArtNo.get(_artNumber);
                using Bitmap SerialNoBmp = SerialNo.get(_serialNumber);

                using Font Arialfont = new Font("Microsoft Sans Serif", 7);
                using Font ArialBold = new Font("Microsoft Sans Serif", 10, FontStyle.Bold);
                using Font nicefont = new Font("Microsoft Sans Serif", 6);

                // Code 39 bitmaps are 6000 wide, so width is 6000 * 0.67 = 4020, matching the
                // other stickers.
                int width = Convert.ToInt32(ArtNoBmp.Width * 0.67f);
                int ArtNoHeight = ArtNoBmp.Height;
                int SerialNoHeight = SerialNoBmp.Height;
                int textHeight;
                // Measures against the inherited 1x1 placeholder, only to get one line's height at
                // that bitmap's resolution.
                using (Graphics measure = Graphics.FromImage(result))
                    textHeight = (int)Math.Ceiling(measure.MeasureString("A", Arialfont).Height);

                // With both barcode bitmaps 900 high, this is 1800 plus two text lines plus 50.
                int height = ArtNoHeight + SerialNoHeight + (textHeight * 2) + 50;

                result = new Bitmap(width, height);
                result.SetResolution(2000F, 2000F);

                using (Graphics graph = Graphics.FromImage(result))
                {
                    int t_position = 0;
                    graph.DrawString("Art. no.: " + this._artNumber, Arialfont, Brushes.Black, new PointF(0, (float)t_position)); t_position += (int)Math.Ceiling(graph.MeasureString("A", Arialfont).Height);
                    // The 6000-pixel barcode bitmap is squeezed horizontally into 4020 pixels at
                    // full height.
                    graph.DrawImage(ArtNoBmp, new Rectangle(0, t_position, width, ArtNoHeight));
                    barcode_coordinate_list.Add(new barcode_coordinates { x = 0, y = t_position}); string_list.Add(_artNumber);
                    // Advances 600 pixels, less than the 900-pixel bitmap height, so the serial
                    // text is drawn over the barcode bitmap's lower part.
                    t_position += 600;

                    graph.DrawString("Serial no.:" + this._serialNumber, ArialBold, Brushes.Black, new PointF(0, (float)t_position)); t_position += (int)Math.Ceiling(graph.MeasureString("A", ArialBold).Height);
                    graph.DrawImage(SerialNoBmp, new Rectangle(0, t_position, width, SerialNoHeight));
                    barcode_coordinate_list.Add(new barcode_coordinates { x = 0, y = t_position });    string_list.Add(_serialNumber);
                    // The comment starts 450 pixels below the top of the serial barcode.
                    t_position += 450;

                    graph.DrawString(this._comment, nicefont, Brushes.Black, new PointF(0.0F, (float)t_position));

                }
                // Set only after everything is drawn. An exception skips it and is logged, leaving
                // ready() false.
                generated = true;
            }
            catch (Exception ex)
            {
                new app_logger("application").exception("box_label.cs", ex);
            }
        }
    }
}
