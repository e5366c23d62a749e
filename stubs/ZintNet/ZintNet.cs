// Stand-in for the ZintNet barcode library as 003_nordavik's labels (barcode, QR_code, code39,
// data_matrix) use it. ZintNet is not served; ZXing.Net encodes the symbol into a module matrix and
// this class draws the modules: ElementXDimension is the module width in millimetres, scaled by
// Multiplier and the resolution of the Graphics drawn on; BarcodeHeight is the bar height of a
// linear symbol in millimetres.
using System;
using System.Collections.Generic;
using System.Drawing;
using ZXing;
using ZXing.Common;

namespace ZintNet
{
    public enum Symbology
    {
        CODE39,
        QRCODE,
        DATAMATRIX
    }

    /// <summary>
    /// How the data is read into the symbol; ASCII_DEC takes every character as it is.
    /// </summary>
    public enum EncodingMode
    {
        ASCII_DEC
    }

    public class ZintNetLib
    {
        const string code39_characters = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";

        BitMatrix matrix;
        Symbology symbology;
        string text = "";

        public float ElementXDimension { get; set; } = 0.264583F;
        public float Multiplier { get; set; } = 1.0F;
        public Color BarcodeColor { get; set; } = Color.Black;
        public int Rotation { get; set; }
        public bool TextVisible { get; set; } = true;
        public float BarcodeHeight { get; set; } = 15;
        public EncodingMode EncodingMode { get; set; } = EncodingMode.ASCII_DEC;
        public int QRVersion { get; set; }
        public bool ShowCheckDigit { get; set; }

        public bool IsValid => matrix != null;

        /// <summary>
        /// Encodes the data; IsValid tells whether it could be. A Code 39 symbol gets its modulo-43
        /// check character when ShowCheckDigit is set.
        /// </summary>
        public void CreateBarcode(Symbology symbology_, string data)
        {
            matrix = null;
            symbology = symbology_;
            text = data;
            Dictionary<EncodeHintType, object> hints = new Dictionary<EncodeHintType, object>
            {
                { EncodeHintType.MARGIN, 0 },
                { EncodeHintType.CHARACTER_SET, "ISO-8859-1" }
            };
            BarcodeFormat format;
            switch (symbology_)
            {
                case Symbology.QRCODE:
                    format = BarcodeFormat.QR_CODE;
                    if (QRVersion > 0)
                        hints[EncodeHintType.QR_VERSION] = QRVersion;
                    break;
                case Symbology.DATAMATRIX:
                    format = BarcodeFormat.DATA_MATRIX;
                    hints[EncodeHintType.DATA_MATRIX_SHAPE] = ZXing.Datamatrix.Encoder.SymbolShapeHint.FORCE_SQUARE;
                    break;
                default:
                    format = BarcodeFormat.CODE_39;
                    if (ShowCheckDigit)
                        data += check_character(data);
                    text = data;
                    break;
            }
            try
            {
                matrix = new MultiFormatWriter().encode(data, format, 0, 0, hints);
            }
            catch (ArgumentException)
            {
                matrix = null;
            }
            catch (WriterException)
            {
                matrix = null;
            }
        }

        static string check_character(string data)
        {
            int sum = 0;
            foreach (char c in data.ToUpperInvariant())
            {
                int i = code39_characters.IndexOf(c);
                if (i < 0)
                    return "";
                sum += i;
            }
            return code39_characters[sum % 43].ToString();
        }

        /// <summary>
        /// Draws the symbol with its top left corner at position, turned by Rotation degrees.
        /// </summary>
        public void DrawBarcode(Graphics graphics, PointF position)
        {
            if (matrix == null)
                return;

            float module_x = ElementXDimension * Multiplier * graphics.DpiX / 25.4F;
            float module_y = ElementXDimension * Multiplier * graphics.DpiY / 25.4F;
            bool linear = symbology == Symbology.CODE39;
            float bar_height = BarcodeHeight * graphics.DpiY / 25.4F;

            System.Drawing.Drawing2D.GraphicsState state = graphics.Save();
            graphics.TranslateTransform(position.X, position.Y);
            graphics.RotateTransform(Rotation);
            using (SolidBrush brush = new SolidBrush(BarcodeColor))
            {
                for (int x = 0; x < matrix.Width; x++)
                {
                    if (linear)
                    {
                        if (matrix[x, 0])
                            graphics.FillRectangle(brush, x * module_x, 0, module_x, bar_height);
                        continue;
                    }
                    for (int y = 0; y < matrix.Height; y++)
                    {
                        if (matrix[x, y])
                            graphics.FillRectangle(brush, x * module_x, y * module_y, module_x, module_y);
                    }
                }
                if (linear && TextVisible)
                {
                    using (Font font = new Font("Arial", 10))
                    {
                        graphics.DrawString(text, font, brush, 0, bar_height);
                    }
                }
            }
            graphics.Restore(state);
        }
    }
}
