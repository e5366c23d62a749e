// Stand-in for the part of SharpVectors (not served) that GraphicImages calls: read an SVG into a
// WPF drawing. It hands the work on to the served Svg package, which renders the SVG to a bitmap
// at the size the document states; the drawing holds that bitmap.
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SharpVectors.Dom
{
    public enum ExternalResourcesAccessModes
    {
        Allow,
        Ignore,
    }
}

namespace SharpVectors.Renderers.Wpf
{
    public class WpfDrawingSettings
    {
        public bool IncludeRuntime { get; set; }
        public bool TextAsGeometry { get; set; }
        public SharpVectors.Dom.ExternalResourcesAccessModes ExternalResourcesAccessMode { get; set; }
    }
}

namespace SharpVectors.Converters
{
    public class FileSvgReader : IDisposable
    {
        private readonly SharpVectors.Renderers.Wpf.WpfDrawingSettings settings;

        public FileSvgReader(SharpVectors.Renderers.Wpf.WpfDrawingSettings settings, bool isEmbedded)
        {
            this.settings = settings ?? new SharpVectors.Renderers.Wpf.WpfDrawingSettings();
        }

        /// <summary>The SVG as a drawing of its width x height; null when it can't be rendered.</summary>
        public DrawingGroup Read(Stream stream)
        {
            var document = Svg.SvgDocument.Open<Svg.SvgDocument>(stream);
            if (document == null) return null;
            if (settings.ExternalResourcesAccessMode == SharpVectors.Dom.ExternalResourcesAccessModes.Ignore)
                document.BaseUri = null;
            using var bitmap = document.Draw();
            if (bitmap == null) return null;
            using var png = new MemoryStream();
            bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            png.Position = 0;
            var image = BitmapFrame.Create(png, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var group = new DrawingGroup();
            group.Children.Add(new ImageDrawing(image, new Rect(0, 0, bitmap.Width, bitmap.Height)));
            group.Freeze();
            return group;
        }

        public void Dispose() { }
    }
}
