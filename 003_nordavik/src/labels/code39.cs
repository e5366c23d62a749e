/*
 * Builds a 6000 by 900 Code 39 bitmap through barcode_create, with the text and check digit
 * hidden.
 */
using System.Drawing;
using System.Drawing.Imaging;
using ZintNet;

namespace nordavik.labels
{
    class code39 : barcode
    {

        public Bitmap get(string data)
        {
            ZintNetLib barcode_ = set_barcode_properties(new ZintNetLib(), data);
            return barcode_create(barcode_, data, Symbology.CODE39, 6000, 900);
        }

        private ZintNetLib set_barcode_properties(ZintNetLib barcode_, string data)
        {
            // Module width shrinks as the data grows, so the symbol keeps a similar overall width:
            // 10 characters give about 0.2117 and 20 give about 0.1058. Null data throws here,
            // outside barcode_create's try.
            barcode_.ElementXDimension = (float)(2.116664 / data.Length);
            barcode_.Multiplier = 2.0f;                         // Barcode size multiplier
            barcode_.BarcodeColor = Color.Black;            // Barcode color
            barcode_.TextVisible = false;
            barcode_.Rotation = 0;
            barcode_.BarcodeHeight = 5;
            barcode_.EncodingMode = EncodingMode.ASCII_DEC;          // Use this encoding so you can use any character
            barcode_.ShowCheckDigit = false;
            return barcode_;
        }
    }
}
