/*
 * Renders a configured ZintNet symbol into a new fixed-size bitmap at 2000 dpi, and each barcode
 * subclass returns it from get. A null generator, empty data, a symbol that is not valid or an
 * exception during creation still yields the blank bitmap, and an exception is logged.
 */
using System;
using System.Drawing;
using ZintNet;

namespace nordavik.labels
{
    class barcode
    {
        protected Bitmap barcode_create(ZintNetLib barcode_, string barcode_data_, Symbology symbology_, int width, int height)
        {
            Bitmap result = new Bitmap(width, height);
            result.SetResolution(2000, 2000);

            using (Graphics graphics = Graphics.FromImage(result))
            {
                if (barcode_ != null && !string.IsNullOrEmpty(barcode_data_))
                {
                    try
                    {
                        barcode_.CreateBarcode(symbology_, barcode_data_);

                        if (barcode_.IsValid)
                        {
                            // The symbol is drawn from the top-left corner, and anything past
                            // width by height is clipped to the bitmap.
                            barcode_.DrawBarcode(graphics, new PointF(0, 0));
                        }
                    }
                    catch (Exception ex)
                    {
                        new app_logger("application").exception("barcode.cs", ex);
                    }
                }

            }
            return result;
        }
    }
}
