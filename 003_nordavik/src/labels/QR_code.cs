using System.Drawing;
using ZintNet;

namespace nordavik.labels
{
    class QR_code : barcode
    {
        /// <summary>
        /// XDimension is the module size passed to ZintNet. pcb_label and approved_label pass their
        /// own value, and the default applies only when none is given.
        /// </summary>
        public Bitmap get(string data, float XDimension = 0.48872182F)
        {
            ZintNetLib barcode_ = set_barcode_properties(new ZintNetLib(), data, XDimension);
            // Anything drawn beyond the 1000x1000 canvas is clipped.
            return barcode_create(barcode_, data, Symbology.QRCODE, 1000, 1000);
        }

        private ZintNetLib set_barcode_properties(ZintNetLib barcode_,string data, float XDimension)
        {
            barcode_.ElementXDimension = XDimension;
            // The multiplier is 1 here, unlike code39 and data_matrix, so XDimension alone sets
            // the size.
            barcode_.Multiplier = 1.0f;                                 // Barcode size multiplier
            barcode_.BarcodeColor = Color.Black;                        // Barcode color
            barcode_.Rotation = 0;
            barcode_.TextVisible = false;
            barcode_.EncodingMode = EncodingMode.ASCII_DEC;                      // Use this encoding so you can use any character
            barcode_.QRVersion = 0;                                     // Change this with caution!!! (a value between 0-40)
            return barcode_;
        }
    }
}
