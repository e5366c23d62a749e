// Stand-in for the part of iText 7 (not served) that the label program calls: a PDF file of pages,
// each with images placed at fixed positions. It hands the work on to PDFsharp.
using System;
using System.Collections.Generic;
using System.IO;
using PdfSharp.Drawing;

namespace iText.Kernel.Geom
{
    /// <summary>Page size in PDF points (1/72 inch).</summary>
    public class PageSize
    {
        public static readonly PageSize A4 = new PageSize(595f, 842f);
        private readonly float width, height;
        public PageSize(float width, float height) { this.width = width; this.height = height; }
        public float GetWidth() => width;
        public float GetHeight() => height;
    }
}

namespace iText.Kernel.Pdf
{
    /// <summary>Target file of a PdfDocument; the file is written when the document is closed.</summary>
    public class PdfWriter : IDisposable
    {
        internal readonly string Path;
        public PdfWriter(string path)
        {
            Path = path;
            // Opening the target now reports a locked or unwritable path at once, as a writer does.
            using (new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None)) { }
        }
        public void Close() { }
        public void Dispose() => Close();
    }

    public class PdfDocument : IDisposable
    {
        private readonly PdfWriter writer;
        internal readonly PdfSharp.Pdf.PdfDocument Pdf = new PdfSharp.Pdf.PdfDocument();
        private bool closed;
        public PdfDocument(PdfWriter writer) { this.writer = writer; }

        public PdfPage AddNewPage(iText.Kernel.Geom.PageSize size)
        {
            lock (Pdf)
            {
                var page = Pdf.AddPage();
                page.Width = PdfSharp.Drawing.XUnit.FromPoint(size.GetWidth());
                page.Height = PdfSharp.Drawing.XUnit.FromPoint(size.GetHeight());
                return new PdfPage(this, page);
            }
        }

        /// <summary>Writes the pages to the writer's file.</summary>
        public void Close()
        {
            if (closed) return;
            closed = true;
            lock (Pdf)
            {
                if (Pdf.PageCount == 0) Pdf.AddPage();
                Pdf.Save(writer.Path);
            }
        }
        public void Dispose() => Close();
    }

    public class PdfPage
    {
        internal readonly PdfDocument Document;
        internal readonly PdfSharp.Pdf.PdfPage Page;
        internal PdfPage(PdfDocument document, PdfSharp.Pdf.PdfPage page) { Document = document; Page = page; }
        public void Flush() { }
    }
}

namespace iText.IO.Image
{
    public class ImageData
    {
        internal readonly byte[] Bytes;
        internal ImageData(byte[] bytes) { Bytes = bytes; }
    }

    public static class ImageDataFactory
    {
        public static ImageData Create(byte[] bytes) => new ImageData(bytes ?? throw new ArgumentNullException(nameof(bytes)));
    }
}

namespace iText.Layout
{
    /// <summary>Layout over a PdfDocument; closing it closes the document.</summary>
    public class Document : IDisposable
    {
        private readonly iText.Kernel.Pdf.PdfDocument pdf;
        public Document(iText.Kernel.Pdf.PdfDocument pdf) { this.pdf = pdf; }
        public void Close() => pdf.Close();
        public void Dispose() => Close();
    }

    /// <summary>Draws elements on one page; y counts up from the bottom edge as in PDF.</summary>
    public class Canvas
    {
        private readonly iText.Kernel.Pdf.PdfPage page;
        private readonly List<iText.Layout.Element.Image> items = new List<iText.Layout.Element.Image>();
        public Canvas(iText.Kernel.Pdf.PdfPage page, iText.Kernel.Geom.PageSize size) { this.page = page; }
        public Canvas Add(iText.Layout.Element.Image image) { items.Add(image); return this; }

        public void Close()
        {
            lock (page.Document.Pdf)
            {
                using var gfx = XGraphics.FromPdfPage(page.Page);
                double pageHeight = page.Page.Height.Point;
                foreach (var image in items)
                {
                    using var ms = new MemoryStream(image.Data.Bytes);
                    using var xi = XImage.FromStream(ms);
                    double w = image.Width ?? xi.PointWidth, h = image.Height ?? xi.PointHeight;
                    gfx.DrawImage(xi, image.X, pageHeight - image.Y - h, w, h);
                }
            }
            items.Clear();
        }
    }
}

namespace iText.Layout.Element
{
    public class Image
    {
        internal readonly iText.IO.Image.ImageData Data;
        internal float? Width, Height;
        internal float X, Y;
        public Image(iText.IO.Image.ImageData data) { Data = data; }
        public Image SetAutoScale(bool autoScale) => this;
        public Image SetWidth(float width) { Width = width; return this; }
        public Image SetHeight(float height) { Height = height; return this; }
        public Image SetFixedPosition(float x, float y) { X = x; Y = y; return this; }
    }
}
