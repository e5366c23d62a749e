using ImageMagick;
using System.IO;

namespace GalneNo.Utilites;

/// <summary>
/// Raster-to-SVG conversion through Magick.NET. Each method returns the SVG text, and two also
/// return the source size in pixels.
/// </summary>
public class MagickVectorizer
{

    /// <summary>
    /// Преобразует изображение в SVG строку
    /// </summary>
    /// <param name="imageStream">Поток с изображением любого формата</param>
    /// <returns>SVG код изображения</returns>
    /// 
    public (string, int, int) ConvertImageToSvg(Stream imageStream)
    {
        // Reads from the start regardless of the current position, and restores that position even
        // on failure. The stream must be seekable.
        long originalPosition = imageStream.Position;
        imageStream.Position = 0;
        try
        {
            using (var image = new MagickImage(imageStream))
            {
                // Size is captured before conversion, in pixels of the source image.
                var widthPx = (int)image.Width;
                var heightPx = (int)image.Height;
                // The image is reduced to black and white before it is written as SVG.
                image.ColorType = ColorType.Bilevel;
                // Указываем формат вывода как SVG
                image.Format = MagickFormat.Svg;

                // Конвертируем изображение в SVG
                using (var svgStream = new MemoryStream())
                {
                    image.Write(svgStream);

                    // Читаем SVG как строку
                    svgStream.Position = 0;
                    using (var reader = new StreamReader(svgStream))
                    {
                        string svgContent = reader.ReadToEnd();
                        return (svgContent, widthPx, heightPx);
                    }
                }
            }

        }
        finally
        {
            imageStream.Position = originalPosition;
        }
    }
    /// <summary>
    /// Преобразует изображение в SVG строку с сжатием
    /// </summary>
    /// <param name="imageStream">Поток с изображением любого формата</param>
    /// <returns>SVG код изображения</returns>
    /// 
    public (string, int, int) ConvertImageToSvgOpt(Stream imageStream)
    {
        // Same position handling as ConvertImageToSvg.
        long originalPosition = imageStream.Position;
        imageStream.Position = 0;
        try
        {
            using (var image = new MagickImage(imageStream))
            {
                var widthPx = (int)image.Width;
                var heightPx = (int)image.Height;
                // 1. СНАЧАЛА настройки БЕЗ принудительной конвертации в SVG
                // Устанавливаем настройки, которые будут применяться при конвертации
                image.Settings.SetDefine(MagickFormat.Svg, "vector-effect", "non-scaling-stroke");
                image.Settings.SetDefine(MagickFormat.Svg, "simplify", "0.8");

                // Пробуем подход 1: Сначала в SVG, потом в PDF через другой формат
                // Если PDF конвертация не сработала, пробуем альтернативный подход
                image.Format = MagickFormat.Pdf;
                using (var svgStream = new MemoryStream())
                {
                    image.Write(svgStream);
                    svgStream.Position = 0;
                    if (image.Format == MagickFormat.Pdf)
                    {
                        using (var pdfImage = new MagickImage(svgStream))
                        {
                            // The SVG settings go on the image that is written as SVG.
                            pdfImage.Settings.SetDefine(MagickFormat.Svg, "vector-effect", "non-scaling-stroke");
                            pdfImage.Settings.SetDefine(MagickFormat.Svg, "simplify", "0.8");
                            pdfImage.Format = MagickFormat.Svg;
                            using (var pdfSvgStream = new MemoryStream())
                            {
                                pdfImage.Write(pdfSvgStream);
                                pdfSvgStream.Position = 0;
                                var pdfSvgReader = new StreamReader(pdfSvgStream);
                                string pdfSvgString = pdfSvgReader.ReadToEnd();
                                return (pdfSvgString, widthPx, heightPx);
                            }
                        }
                    }
                    var reader = new StreamReader(svgStream);
                    string svgString = reader.ReadToEnd();
                    return (svgString, widthPx, heightPx);
                }
            }
        }
        finally
        {
            imageStream.Position = originalPosition;
        }
    }

    /// <summary>
    /// Альтернативный метод для попытки злейшего сжатия
    /// </summary>
    private string OptimizeSvgPaths(string svgContent)
    {
        // Простая оптимизация: объединяем последовательные команды L
        return System.Text.RegularExpressions.Regex.Replace(
            svgContent,
            @"L (\d+) (\d+) L (\d+) (\d+)",
            "L $3 $4"
        );
    }

    /// <summary>
    /// Unlike the other methods, this one reads from the current position and does not restore it.
    /// </summary>
    public string ConvertImageToSvgWithSize(Stream imageStream, float targetWidthPt, float targetHeightPt)
    {
        using (var image = new MagickImage(imageStream))
        {
            // Конвертируем в монохромный
            image.ColorType = ColorType.Bilevel;
            image.Format = MagickFormat.Svg;

            // Создаем SVG с указанием физических размеров
            using (var svgStream = new MemoryStream())
            {
                image.Write(svgStream);
                svgStream.Position = 0;

                using (var reader = new StreamReader(svgStream))
                {
                    string svgContent = reader.ReadToEnd();

                    // Заменяем размеры SVG на физические (в points)
                    return SetSvgSize(svgContent, targetWidthPt, targetHeightPt);
                }
            }
        }
    }

    /// <summary>
    /// Only the exact text width="W" height="H", adjacent and in that order, is replaced, using the
    /// first width and height values found. Otherwise the SVG is returned unchanged.
    /// </summary>
    private string SetSvgSize(string svgContent, float widthPt, float heightPt)
    {
        // Заменяем атрибуты width и height в SVG
        // The new sizes are written with the invariant culture: SVG lengths take a point, not the
        // comma of a culture such as Russian.
        return svgContent.Replace(
            $"width=\"{GetWidthFromSvg(svgContent)}\" height=\"{GetHeightFromSvg(svgContent)}\"",
            FormattableString.Invariant($"width=\"{widthPt}\" height=\"{heightPt}\"")
        );
    }

    private string GetWidthFromSvg(string svg)
    {
        // Adding 7 skips width=" so the substring starts at the value.
        int widthStart = svg.IndexOf("width=\"") + 7;
        int widthEnd = svg.IndexOf("\"", widthStart);
        return svg.Substring(widthStart, widthEnd - widthStart);
    }

    private string GetHeightFromSvg(string svg)
    {
        // Adding 8 skips height=" so the substring starts at the value.
        int heightStart = svg.IndexOf("height=\"") + 8;
        int heightEnd = svg.IndexOf("\"", heightStart);
        return svg.Substring(heightStart, heightEnd - heightStart);
    }
}
