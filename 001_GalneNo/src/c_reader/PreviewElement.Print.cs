using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalneNo;
using GalneNo.Utilites;

namespace c_reader
{
    /// <summary>The label in the chosen printer's language (see zpl, tspl, epl, slcs, pgl).</summary>
    public partial class PreviewElement
    {
        private static string Language => pgl ? "pgl" : tspl ? "tspl" : epl ? "epl" : slcs ? "slcs" : "zpl";

        /// <summary>
        /// The label as the printer's own commands (text, barcodes, lines, boxes, an RFID write),
        /// for printing without rendering; images and photos need the raster path. PGL and SLCS
        /// printers have no command set here and get the rendered sheet.
        /// </summary>
        public string MakeRawPrintTemplate(int? copy)
        {
            if (pgl || slcs)
                return MakeTemplateForFileManyImage(MainWindow.mw.bPreviewMany, copy, element_rfid, dpi);
            int printDpi = dpi > 0 ? dpi : 203;
            int Dots(double canvasUnits) => PrinterLanguages.Dots(canvasUnits / K, printDpi);
            var items = elements.Where(e => e.print && e.id is PrintElement.ID_TEXT or PrintElement.ID_DATE or PrintElement.ID_NUM
                    or PrintElement.ID_BAR or PrintElement.ID_LINE or PrintElement.ID_RECT)
                .OrderBy(e => e.LayerZIndex)
                .Select(e => new PrinterLanguages.Item(
                    e.id is PrintElement.ID_BAR or PrintElement.ID_LINE or PrintElement.ID_RECT ? e.id : PrinterLanguages.KindText,
                    Dots(e.position_x), Dots(e.position_y), Dots(e.view_width), Dots(e.view_height), Math.Max(1, Dots(e.thickness)),
                    Dots(e.fontsize), (int)(Math.Round(e.angle / 90) * 90) % 360, e.value ?? "", e.id_bar))
                .ToList();
            return PrinterLanguages.Commands(Language, items, Dots(PreviewWidth), Dots(PreviewHeight), printDpi, Burn, Speed,
                copy ?? 1, element_rfid?.value);
        }

        /// <summary>
        /// Renders the sheet of labels (the print layer's sheet) at the printer's resolution and
        /// wraps the picture in the printer's language: PGL through PglGenerator, TSPL (RLE packed),
        /// ZPL, EPL or SLCS. The result is text in code page 1251, one byte per character.
        /// </summary>
        public string MakeTemplateForFileManyImage(FrameworkElement sheet, int? copy, PrintElement rfid, int dpi)
        {
            dpi = dpi > 0 ? dpi : 203;
            double widthMm = sheet.Width / K, heightMm = sheet.Height / K;
            int width = Math.Max(1, PrinterLanguages.Dots(widthMm, dpi));
            int height = Math.Max(1, PrinterLanguages.Dots(heightMm, dpi));
            Encoding cp1251 = Encoding.GetEncoding(1251);
            string rfidData = rfid?.print == true ? rfid.value : null;

            using MemoryStream png = WpfUtils.SaveControlImagePng(MainWindow.mw, sheet, width, height, false);
            if (pgl)
            {
                png.Position = 0;
                using var image = System.Drawing.Image.FromStream(png);
                return PglGenerator.GeneratePglFromImage(image, thermo == true, Burn, Speed, sheet.Width, sheet.Height, K,
                    dpi / 25.4, marginLeft, copy, rfidData, 128, dpi);
            }

            png.Position = 0;
            var frame = BitmapFrame.Create(png, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var bgra = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
            int w = bgra.PixelWidth, h = bgra.PixelHeight, stride = w * 4;
            var pixels = new byte[stride * h];
            bgra.CopyPixels(pixels, stride, 0);

            if (tspl)
                return cp1251.GetString(PrinterLanguages.Tspl(pixels, w, h, stride, widthMm, heightMm / Math.Max(1, Nrows), Nrows,
                    dpi, Burn, Speed, copy ?? 1));
            if (epl)
                return cp1251.GetString(PrinterLanguages.Epl(pixels, w, h, stride, dpi, Burn, Speed, copy ?? 1));
            if (slcs)
                return cp1251.GetString(PrinterLanguages.Slcs(pixels, w, h, stride, Burn, Speed, copy ?? 1));
            return PrinterLanguages.Zpl(pixels, w, h, stride, Speed, copy ?? 1, rfidData);
        }
    }
}
