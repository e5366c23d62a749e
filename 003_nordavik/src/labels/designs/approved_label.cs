/*
 * Composes an approval sticker on a background task, with text on the left half and a QR code of
 * the setting string on the right, into the inherited result bitmap. The constructor returns at
 * once, and callers poll ready() until generated is set. generated is set only after drawing
 * finishes without an exception. The QR position and its string are appended together to the
 * shared lists.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;

namespace nordavik.labels.designs
{
    class approved_label : label
    {
        QR_code setting_code;
        private String _setting_string = "";
        private String _serialnumber_string = "";
        private String _artno_string = "";

        public approved_label(String SerialNumber, String setting_string, String artno_string,float basic_XDimension = 2)
        {
            _setting_string = setting_string;
            _serialnumber_string = SerialNumber;
            _artno_string = artno_string;

            setting_code = new QR_code();
            // LongRunning asks for a dedicated thread. An exception in generate_thread is caught
            // and logged there, so ready() then stays false.
            Task thread_work = new Task(() => generate_thread(basic_XDimension), TaskCreationOptions.LongRunning);
            thread_work.Start();
        }
        private void generate_thread(float XDimension)
        {
            try
            {
                using Bitmap settingcode = setting_code.get(_setting_string, XDimension);
                String date = DateTime.Now.ToString("yyyy-MMM", new CultureInfo ("en-US")).ToUpper();
                using Font small_Arialfont = new Font("Microsoft Sans Serif", 8);
                using Font ArialBold = new Font("Microsoft Sans Serif", 12, FontStyle.Bold);
                using Font nicefont = new Font("Microsoft Sans Serif", 5);
                // 2000 pixels is one inch at the 2000 dpi set below, so 1.0F * mm2dot is 2000
                // pixels.
                int mm2dot = 2000;
                int width = 4020;
                int height = 1955;
                // Replaces the 1x1 placeholder: a 2000-pixel text column plus a 2000-pixel QR
                // square fit in the 4020 width.
                result = new Bitmap(width, height);
                result.SetResolution(2000F, 2000F);

                using (Graphics graph = Graphics.FromImage(result))
                {
                    graph.DrawString("APPROVED", small_Arialfont, Brushes.Black, new PointF(0.0F, (float)(0 * mm2dot)));
                    graph.DrawString(_serialnumber_string, ArialBold, Brushes.Black, new PointF(0.0F, (float)(0.20F * mm2dot)));
                    // The field is overwritten with the result, using the 2000-pixel column width
                    // that ends where the QR code starts.
                    _artno_string = new nordavik.general.helper().wrap_strings(_artno_string, nicefont, (int)(1.0F * mm2dot), graph);
                    graph.DrawString("Art. no.:\n" + _artno_string, nicefont, Brushes.Black, new PointF(0.0F, (float)(0.45F * mm2dot)));

                    // A fixed y of 1635 puts the date line near the bottom of the 1955-pixel
                    // height.
                    graph.DrawString("Manufact.: " + date, nicefont, Brushes.Black, new PointF(0.0F, 1635F));
                    // The 1000-pixel QR bitmap from QR_code is scaled up into a 2000-pixel square
                    // at x 2000.
                    graph.DrawImage(settingcode, new Rectangle((int)(1.0F * mm2dot), 0, (int)(1.0F * mm2dot), (int)(1.0F * mm2dot)));
                    barcode_coordinate_list.Add(new barcode_coordinates { x = (int)(1.0F * mm2dot), y = 0});            string_list.Add(_setting_string);
                }
                // Set last, so ready() turns true only once the bitmap and both lists are
                // complete.
                generated = true;
            }
            catch (Exception ex)
            {
                new app_logger("application").exception("approved_label.cs", ex);
            }
        }
    }
}
