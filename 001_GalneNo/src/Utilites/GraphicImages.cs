/*
 * Turns a user-chosen image file into PNG bytes for the printer. Raster files are size-checked,
 * decoded, scaled down so the longer side is at most 2048 pixels, and re-encoded. SVG files are
 * parsed and rejected if they hold scripts, embedded content or external references; otherwise
 * they are sized to 1024 pixels on the longer side and rendered through SharpVectors. DecodePng
 * turns stored PNG bytes back into a frozen bitmap for display.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using System.Xml;

namespace GalneNo.Utilites;

/// <summary>Загрузка графических файлов принтера.</summary>
public static class GraphicImages
{
    /// <summary>
    /// 10 MiB, which is 10,485,760. It bounds both the file size in bytes and the SVG character
    /// count.
    /// </summary>
    public const int MaxFileBytes = 10 * 1024 * 1024;
    public static byte[] LoadPng(string path)
    {
        // The size comes from file metadata, so an oversized file is rejected before it is read
        // into memory. The SVG check runs before the raster extension list, so SVG never reaches
        // the bitmap decoder.
        if (new FileInfo(path).Length > MaxFileBytes)
            throw new InvalidDataException("Размер изображения не должен превышать 10 МБ.");
        var bytes = File.ReadAllBytes(path);
        if (Path.GetExtension(path).Equals(".svg", StringComparison.OrdinalIgnoreCase))
            return RenderSvg(bytes);
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext != ".png" && ext != ".jpg" && ext != ".jpeg" && ext != ".bmp")
            throw new InvalidDataException("Выберите PNG, JPG, BMP или SVG.");
        using var stream = new MemoryStream(bytes);
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var source = decoder.Frames[0];
        // The cast to long keeps width × height from overflowing int; 50000 × 50000 is 2.5
        // billion. At most 16,000,000 pixels are allowed, so 4000 × 4000 still passes.
        if ((long)source.PixelWidth * source.PixelHeight > 16000000)
            throw new InvalidDataException("Слишком большое разрешение изображения (не более 16 млн пикселей).");
        BitmapSource image = source;
        // scale = min(1, 2048 / longer side). A 4096 × 1024 image gets 0.5 and becomes 2048 × 512.
        // Images whose longer side is 2048 or less keep scale 1 and are only re-encoded.
        double scale = Math.Min(1, 2048d / Math.Max(source.PixelWidth, source.PixelHeight));
        if (scale < 1)
            image = new TransformedBitmap(source, new System.Windows.Media.ScaleTransform(scale, scale));
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }

    static byte[] RenderSvg(byte[] bytes)
    {
        // With DTDs ignored and no resolver, no external entities are fetched while parsing. The
        // document is capped at MaxFileBytes characters.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null,
            MaxCharactersInDocument = MaxFileBytes,
        };
        using var input = new MemoryStream(bytes);
        using var reader = XmlReader.Create(input, settings);
        var document = XDocument.Load(reader);
        // Processing instructions are removed before the document is serialized again for the
        // renderer.
        document.DescendantNodes().OfType<XProcessingInstruction>().Remove();
        var root = document.Root;
        // Only the local name is compared, so the root must be an svg element in any namespace.
        if (root?.Name.LocalName != "svg")
            throw new InvalidDataException("Файл не является SVG.");
        foreach (var element in root.DescendantsAndSelf())
        {
            var name = element.Name.LocalName;
            // An element named script, foreignObject or image at any depth rejects the whole file.
            if (name == "script" || name == "foreignObject" || name == "image")
                throw new InvalidDataException("SVG со скриптами или вложенными изображениями не поддерживается.");
            foreach (var attribute in element.Attributes())
            {
                // && binds tighter than ||. So the file is rejected for any non-namespace
                // attribute whose name starts with "on", or for any href in any namespace whose
                // value is not a "#" fragment.
                if (!attribute.IsNamespaceDeclaration
                    && attribute.Name.LocalName.StartsWith("on", StringComparison.OrdinalIgnoreCase)
                    || attribute.Name.LocalName == "href" && !attribute.Value.StartsWith("#"))
                    throw new InvalidDataException("Внешние ссылки в SVG запрещены.");
            }
            // All attribute values, plus the text of style elements, are scanned. An @import, or a
            // url( whose first character after spaces and quotes is not '#', rejects the file:
            // url(#grad) passes, url(x.png) fails.
            var styleText = string.Join(" ", element.Attributes().Select(a => a.Value));
            if (element.Name.LocalName == "style") styleText += element.Value;
            if (styleText.Contains("@import", StringComparison.OrdinalIgnoreCase)
                || System.Text.RegularExpressions.Regex.IsMatch(styleText,
                    @"url\s*\(\s*['"" ]*(?!#)[^\s'"" ]", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                throw new InvalidDataException("Внешние ресурсы в SVG запрещены.");
        }
        // A viewBox with exactly four parts supplies width and height. Otherwise the leading
        // digits of the width and height attributes are used, so "120mm" reads as 120. A failed
        // parse leaves 0, which is rejected below.
        double width = 1, height = 1;
        var viewBox = System.Text.RegularExpressions.Regex.Split(((string)root.Attribute("viewBox") ?? "").Trim(), @"[\s,]+");
        if (viewBox.Length == 4)
        {
            double.TryParse(viewBox[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out width);
            double.TryParse(viewBox[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out height);
        }
        else
        {
            double.TryParse(System.Text.RegularExpressions.Regex.Match((string)root.Attribute("width") ?? "", @"^[0-9.]+").Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out width);
            double.TryParse(System.Text.RegularExpressions.Regex.Match((string)root.Attribute("height") ?? "", @"^[0-9.]+").Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out height);
        }
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
            throw new InvalidDataException("В SVG не указан корректный размер или viewBox.");
        // The longer side becomes 1024 and the other scales with it, so viewBox "0 0 300 150"
        // renders at 1024 × 512. Math.Max keeps very thin images at least 1 pixel wide.
        uint renderWidth = (uint)Math.Max(1, Math.Round(1024 * width / Math.Max(width, height)));
        uint renderHeight = (uint)Math.Max(1, Math.Round(1024 * height / Math.Max(width, height)));
        // The root's width and height are rewritten so the renderer draws at exactly the bitmap
        // size.
        root.SetAttributeValue("width", renderWidth);
        root.SetAttributeValue("height", renderHeight);
        using var svgInput = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(document.ToString()));
        // Text is converted to geometry, and the renderer is also told to ignore external
        // resources.
        var drawingSettings = new SharpVectors.Renderers.Wpf.WpfDrawingSettings { IncludeRuntime = false, TextAsGeometry = true, ExternalResourcesAccessMode = SharpVectors.Dom.ExternalResourcesAccessModes.Ignore };
        using var drawingReader = new SharpVectors.Converters.FileSvgReader(drawingSettings, false);
        var drawing = drawingReader.Read(svgInput);
        if (drawing == null) throw new InvalidDataException("Не удалось отобразить SVG.");
        var visual = new System.Windows.Media.DrawingVisual();
        using (var context = visual.RenderOpen()) context.DrawDrawing(drawing);
        // At 96 DPI one device-independent unit is one pixel. Pbgra32 keeps transparency.
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)renderWidth, (int)renderHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }

    /// <summary>Декодирует PNG в изображение для отображения.</summary>
    public static BitmapSource DecodePng(byte[] bytes, int thumbnailWidth = 0)
    {
        // A thumbnailWidth of 0 decodes at full size; a positive value decodes to that width with
        // the aspect ratio kept. OnLoad reads the whole stream during EndInit, so the stream can
        // be disposed on return. Freeze makes the image usable from other threads.
        using var stream = new MemoryStream(bytes);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        if (thumbnailWidth > 0) image.DecodePixelWidth = thumbnailWidth;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
