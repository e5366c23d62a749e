/*
 * Turns a WPF bitmap into an SVG built from coloured squares. The image is copied into a 32-bit
 * GDI+ bitmap and sampled every step pixels in both directions. Each sample that is not near-white
 * becomes a rect one grid cell in size, clipped at the right and bottom edges and filled with the
 * sampled colour. An exception during conversion yields a 500×500 SVG showing the message instead.
 * The stream overload decodes through WpfUtils outside that handling, so decoding exceptions reach
 * the caller.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Point = System.Drawing.Point;
using Color = System.Drawing.Color;

namespace GalneNo.Utilites
{
    public class SimpleVectorizer
    {
        #region Методы конвертации

        /// <summary>
        /// simplification is the grid step in pixels and must be positive for the loops to advance;
        /// a 100×100 image with step 5 is sampled at 400 points.
        /// </summary>
        public string ConvertImageToSvg(BitmapSource bitmapSource, int simplification = 5)
        {
            try
            {
                using (Bitmap bitmap = BitmapSourceToBitmap(bitmapSource))
                {
                    return CreateSimpleSvgFromBitmap(bitmap, simplification);
                }
            }
            catch (Exception ex)
            {
                return CreateErrorSvg(500, 500, "Error: " + ex.Message);
            }
        }

        private string CreateSimpleSvgFromBitmap(Bitmap bitmap, int step)
        {
            StringBuilder svg = new StringBuilder();
            int width = bitmap.Width;
            int height = bitmap.Height;

            // SVG Header
            svg.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            svg.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width}\" height=\"{height}\">");

            // Пробегаем по пикселям и создаем простые прямоугольники для не-белых областей
            for (int y = 0; y < height; y += step)
            {
                for (int x = 0; x < width; x += step)
                {
                    if (x >= width || y >= height) continue;

                    // Only the top-left pixel of each cell decides its colour, and alpha is
                    // ignored, so a fully transparent pixel is judged by its RGB values alone.
                    Color pixel = bitmap.GetPixel(x, y);

                    if (!this.IsWhite(pixel))
                    {
                        // Создаем прямоугольник для этой области
                        int blockWidth = Math.Min(step, width - x);
                        // Cells are clipped at the edges: a width of 103 with step 5 leaves a rect
                        // 3 pixels wide at x = 100.
                        int blockHeight = Math.Min(step, height - y);

                        svg.AppendLine($"<rect x=\"{x}\" y=\"{y}\" " +
                                      $"width=\"{blockWidth}\" height=\"{blockHeight}\" " +
                                      $"fill=\"#{pixel.R:X2}{pixel.G:X2}{pixel.B:X2}\" />");
                    }
                }
            }

            svg.AppendLine("</svg>");
            return svg.ToString();
        }

        /// <summary>
        /// Each channel must be 241 or more, so a colour such as (240, 255, 255) is still drawn.
        /// </summary>
        private bool IsWhite(Color pixel)
        {
            // Считаем цвет белым, если все компоненты выше 240
            return pixel.R > 240 && pixel.G > 240 && pixel.B > 240;
        }

        private string CreateErrorSvg(int width, int height, string message)
        {
            return $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<svg xmlns=""http://www.w3.org/2000/svg"" width=""{width}"" height=""{height}"">
<rect width=""100%"" height=""100%"" fill=""#f0f0f0""/>
<text x=""10"" y=""20"" font-family=""Arial"" font-size=""12"" fill=""red"">{message}</text>
</svg>";
        }

        #endregion

        #region Вспомогательные методы

        /// <summary>
        /// Returns a new Format32bppArgb bitmap of the same pixel size, filled by copying straight
        /// into its locked pixel buffer; the caller owns the bitmap and must dispose it.
        /// </summary>
        private Bitmap BitmapSourceToBitmap(BitmapSource bitmapSource)
        {
            Bitmap bitmap = new Bitmap(
                bitmapSource.PixelWidth,
                bitmapSource.PixelHeight,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            System.Drawing.Imaging.BitmapData bitmapData = bitmap.LockBits(
                new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                bitmap.PixelFormat);

            // Int32Rect.Empty copies the whole image. The buffer size is Height * Stride of the
            // locked 32bpp bitmap. The source is first converted to Bgra32, the byte layout of
            // Format32bppArgb, whatever format it was decoded in (24-bit JPEG, palette PNG...).
            try
            {
                new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0).CopyPixels(System.Windows.Int32Rect.Empty,
                    bitmapData.Scan0, bitmapData.Height * bitmapData.Stride, bitmapData.Stride);
            }
            catch
            {
                // A failed copy releases the bitmap here, as the caller's using block does not
                // have it yet.
                bitmap.UnlockBits(bitmapData);
                bitmap.Dispose();
                throw;
            }

            // The bits must be unlocked before GDI+ can read pixels, as GetPixel later does.
            bitmap.UnlockBits(bitmapData);
            return bitmap;
        }

        public string ConvertImageToSvg(Stream imageStream)
        {
            BitmapSource bitmapSource = BitmapImageFromStream(imageStream);
            return this.ConvertImageToSvg(bitmapSource, 5);
        }

        private BitmapSource BitmapImageFromStream(Stream stream)
        {
            return WpfUtils.LoadImageFromStream(stream);
        }

        #endregion
    }
}
