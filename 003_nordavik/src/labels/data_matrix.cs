using System.Drawing;
using ZintNet;

namespace nordavik.labels
{
    class data_matrix : barcode
    {
        public Bitmap get(string data)
        {
            ZintNetLib barcode_ = set_barcode_properties(new ZintNetLib());
            // Square 900x900 canvas. pcb_label draws it into a 900-dot square (0.45 * 2000).
            return barcode_create(barcode_, data, Symbology.DATAMATRIX, 900, 900);
        }

        private ZintNetLib set_barcode_properties(ZintNetLib barcode_)
        {
            // A fixed module width, unlike code39, where the width depends on data length.
            barcode_.ElementXDimension = 0.264583F;
            barcode_.Multiplier = 2.0f;                                 // Barcode size multiplier
            barcode_.BarcodeColor = Color.Black;                        // Barcode color
            barcode_.Rotation = 0;
            barcode_.BarcodeHeight = 5;
            barcode_.TextVisible = false;
            barcode_.EncodingMode = EncodingMode.ASCII_DEC;                      // Use this encoding so you can use any character
            barcode_.QRVersion = 0;  // Change this with caution!!! (a value between 0-40)
            return barcode_;
        }


    }
}
