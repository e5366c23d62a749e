/*
 * Draws a sticker on a background task: a serial caption and value, a Data Matrix of the serial on
 * the left, and a QR code of the setting string on the right. Two entries go into each shared
 * list, serial first and setting second. The constructor's basic_XDimension is passed on as the QR
 * module width.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;

namespace nordavik.labels.designs
{
    class pcb_label : label
    {
        data_matrix Serialno_code;
        QR_code setting_code;

        private String _setting_string = "";
        private String _serialnumber_string = "";

        public pcb_label(String SerialNumber, String setting_string,float basic_XDimension = 2)
        {
            _setting_string = setting_string;
            _serialnumber_string = SerialNumber;

            Serialno_code = new data_matrix();
            setting_code = new QR_code();
            // The task catches and logs its own exceptions, so a failed render leaves ready()
            // false rather than faulting the caller.
            Task thread_work = new Task(() => generate_thread(basic_XDimension), TaskCreationOptions.LongRunning);
            thread_work.Start();
        }
        private void generate_thread(float XDimension)
        {
            try
            {
                using Bitmap serialnumbercode = Serialno_code.get(_serialnumber_string);
                using Bitmap settingcode = setting_code.get(_setting_string,XDimension);

                using Font small_Arialfont = new Font("Microsoft Sans Serif", 8);
                using Font ArialBoldMiddel = new Font("Microsoft Sans Serif", 12, FontStyle.Bold);

                // 2000 pixels is one inch at the bitmap's 2000 dpi, so 0.45F and 0.5F give 900 and
                // 1000 pixels.
                int mm2dot = 2000;
                int width = 4020;
                int height = 1955;
                result = new Bitmap(width, height);
                result.SetResolution(2000F, 2000F);

                using (Graphics graph = Graphics.FromImage(result))
                {
                    graph.DrawString("Serial no.:\n", small_Arialfont, Brushes.Black, new PointF(0, 0));
                    // The value sits one measured caption line plus 50 pixels below the top.
                    graph.DrawString(_serialnumber_string, ArialBoldMiddel, Brushes.Black, new PointF(0, graph.MeasureString("S", small_Arialfont).Height + 50));
                    // The 900-pixel Data Matrix bitmap goes into a 900-pixel square at y 1000,
                    // with no scaling.
                    graph.DrawImage(serialnumbercode, new Rectangle(0, (int)(0.5F * mm2dot), (int)(0.45F * mm2dot), (int)(0.45F * mm2dot)));
                    barcode_coordinate_list.Add(new barcode_coordinates { x = 0, y = (int)(0.5F * mm2dot) }); string_list.Add(_serialnumber_string);
                    // The 1000-pixel QR bitmap is scaled up to a 2000-pixel square at x 2000.
                    graph.DrawImage(settingcode, new Rectangle(1 * mm2dot, 0, 1 * mm2dot, 1 * mm2dot));
                    barcode_coordinate_list.Add(new barcode_coordinates {x=1 * mm2dot, y=0}); string_list.Add(_setting_string);
                }
                // Set last, so ready() turns true only after both codes are drawn and listed.
                generated = true;
            }
            catch (Exception ex)
            {
                new app_logger("application").exception("pcb_label.cs", ex);
            }
        }
    }
}
