/*
 * Prints label and card images through the Windows printer driver with System.Drawing printing,
 * and can also write a multi-sheet batch to a PDF with iText. Millimetre sizes are turned into
 * hundredths of an inch and matched against the driver's paper list by FindBestPaperSize; when no
 * paper is within tolerance, a custom PaperSize of the requested size is used instead. Each
 * printing entry point clears the shared static LastError at its start, fills it on failure, and
 * returns false rather than throwing. Copies and duplex sides are produced as separate pages by
 * the PrintPage handlers, while the driver's own copy count stays at 1.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using iText.IO.Image;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Layout;
using Microsoft.Win32;
using GalneNo;
using Image = System.Drawing.Image;
using Path = System.IO.Path;

namespace GalneNo.Utilites;

public static class WindowsDriverPrintHelper
{
    /// <summary>Последняя настоящая причина отказа системной печати для вывода пользователю.</summary>
    public static string LastError { get; private set; } = "";

    /// <summary>
    /// Tries three sources in order: the printer's default resolution, then the highest listed
    /// resolution, then fallbackDpi. Each resolution's larger axis is used, so 300x600 counts as
    /// 600.
    /// </summary>
    public static int GetPrinterDpi(string printerName, int fallbackDpi = 203)
    {
        if (string.IsNullOrWhiteSpace(printerName)) return fallbackDpi;

        try
        {
            using var document = new PrintDocument();
            document.PrinterSettings.PrinterName = printerName;
            // A name the spooler does not recognise returns the fallback straight away, without
            // the closing log line.
            if (!document.PrinterSettings.IsValid) return fallbackDpi;

            var defaultResolution = document.DefaultPageSettings.PrinterResolution;
            // A missing default resolution counts as 0, and so do non-positive axis values, which
            // fail the > 0 check and move on to the list scan.
            int current = Math.Max(defaultResolution?.X ?? 0, defaultResolution?.Y ?? 0);
            if (current > 0)
            {
                Log.Write($"Windows-драйвер: разрешение принтера {current} DPI, printer={printerName}");
                return current;
            }

            // Scans every listed resolution and keeps the largest axis value. With entries 203x203
            // and 300x300, current ends at 300.
            foreach (PrinterResolution resolution in document.PrinterSettings.PrinterResolutions)
            {
                int value = Math.Max(resolution.X, resolution.Y);
                if (value > current) current = value;
            }

            if (current > 0)
            {
                Log.Write($"Windows-драйвер: выбрано доступное разрешение {current} DPI, printer={printerName}");
                return current;
            }
        }
        catch (Exception ex)
        {
            // Any driver exception is only logged, and control falls through to the fallback
            // return below.
            Log.Write($"Windows-драйвер: не удалось определить DPI для '{printerName}': {ex}");
        }

        Log.Write($"Windows-драйвер: DPI не определён, используется {fallbackDpi}, printer={printerName}");
        return fallbackDpi;
    }

    /// <summary>
    /// Sends a one-page text test job. True means Print() returned without an exception, not that
    /// paper came out.
    /// </summary>
    public static bool PrintTestPage(string printerName)
    {
        LastError = "";
        if (string.IsNullOrWhiteSpace(printerName))
        {
            LastError = "Windows-драйвер: пустое имя принтера для тестовой печати.";
            Log.Write(LastError);
            return false;
        }

        try
        {
            using var document = new PrintDocument();
            document.DocumentName = "Union Label Desktop - test";
            document.PrinterSettings.PrinterName = printerName;
            document.PrinterSettings.Copies = 1;
            document.OriginAtMargins = true;
            // Margins are in hundredths of an inch, so 60 is 0.6 inch on each side.
            document.DefaultPageSettings.Margins = new Margins(60, 60, 60, 60);

            if (!document.PrinterSettings.IsValid)
            {
                LastError = "Windows-драйвер: принтер недоступен для тестовой печати. PrinterName='" + document.PrinterSettings.PrinterName + "'";
                Log.Write(LastError);
                return false;
            }

            document.DefaultPageSettings.Color = true;
            // Draws three lines downward from the top-left of the margin bounds; each line moves
            // down by its font's height plus a fixed gap of 16 or 10 units.
            document.PrintPage += (_, args) =>
            {
                float x = args.MarginBounds.Left;
                float y = args.MarginBounds.Top;
                using var titleFont = new Font("Segoe UI", 18f, FontStyle.Bold, GraphicsUnit.Point);
                using var textFont = new Font("Segoe UI", 14f, FontStyle.Regular, GraphicsUnit.Point);
                using var brush = new SolidBrush(Color.Black);

                args.Graphics.DrawString("Union Label Desktop", titleFont, brush, x, y);
                y += titleFont.GetHeight(args.Graphics) + 16f;
                args.Graphics.DrawString("Тестовая печать", textFont, brush, x, y);
                y += textFont.GetHeight(args.Graphics) + 10f;
                args.Graphics.DrawString(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), textFont, brush, x, y);
                args.HasMorePages = false;
            };

            Log.Write("Windows-драйвер: тестовая печать, printer=" + document.PrinterSettings.PrinterName);
            document.Print();
            return true;
        }
        catch (Exception ex)
        {
            LastError = "Ошибка тестовой печати через Windows-драйвер: " + ex.Message;
            Log.Write($"Ошибка тестовой печати через Windows-драйвер: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Prints one decoded image, stretched to fill the whole chosen paper size, once per requested
    /// copy. Returns false on empty input, an unknown printer, or any exception, with the reason
    /// stored in LastError.
    /// </summary>
    public static bool PrintImage(string printerName, byte[] imageBytes, double widthMm, double heightMm, int copies, string documentName)
    {
        LastError = "";
        if (string.IsNullOrWhiteSpace(printerName) || imageBytes == null || imageBytes.Length == 0)
        {
            LastError = $"Windows-драйвер: пустое имя принтера или пустое изображение. PrinterName='{printerName}', ImageBytes={(imageBytes != null ? imageBytes.Length : 0)}";
            Log.Write(LastError);
            return false;
        }

        try
        {
            using var ms = new MemoryStream(imageBytes);
            using var image = Image.FromStream(ms);
            using var document = new PrintDocument();
            document.DocumentName = string.IsNullOrWhiteSpace(documentName) ? "UnionLabel" : documentName;
            document.PrinterSettings.PrinterName = printerName;
            document.PrinterSettings.Copies = 1;
            document.OriginAtMargins = false;

            if (!document.PrinterSettings.IsValid)
            {
                LastError = "Windows-драйвер: принтер недоступен для PrintDocument. PrinterName='" + document.PrinterSettings.PrinterName + "'";
                Log.Write(LastError);
                return false;
            }

            // PaperSize works in hundredths of an inch: 58 mm / 25.4 * 100 = 228.35, rounded to
            // 228. A result of 0 is raised to 1 so the custom paper is never zero-sized.
            int requestedWidth = Math.Max(1, (int)Math.Round(widthMm / 25.4 * 100.0));
            int requestedHeight = Math.Max(1, (int)Math.Round(heightMm / 25.4 * 100.0));
            var paperSize = FindBestPaperSize(document.PrinterSettings, requestedWidth, requestedHeight, out bool landscape);
            // When no driver paper lies within tolerance, a custom size with the exact requested
            // dimensions is used in portrait.
            document.DefaultPageSettings.PaperSize = paperSize ?? new PaperSize("UnionLabel", requestedWidth, requestedHeight);
            document.DefaultPageSettings.Landscape = landscape;
            document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            document.DefaultPageSettings.Color = true;

            // Copies are printed as repeated pages of one job, because the driver copy count is
            // set to 1. Zero or negative copies become a single page.
            int copyCount = Math.Max(1, copies);
            int printedCopies = 0;

            // In landscape the paper's stored width and height are swapped, so the draw rectangle
            // follows the label's own orientation.
            int paperWidth = landscape ? document.DefaultPageSettings.PaperSize.Height : document.DefaultPageSettings.PaperSize.Width;
            int paperHeight = landscape ? document.DefaultPageSettings.PaperSize.Width : document.DefaultPageSettings.PaperSize.Height;
            Log.Write($"Windows-драйвер: печать {document.DocumentName}, printer={document.PrinterSettings.PrinterName}, " +
                      $"label={widthMm:0.###}x{heightMm:0.###} mm, paper='{document.DefaultPageSettings.PaperSize.PaperName}' {paperWidth}x{paperHeight}, landscape={landscape}, colorRequested=true, supportsColor={document.PrinterSettings.SupportsColor}, " +
                      $"image={image.Width}x{image.Height}, copies={copyCount}");

            document.PrintPage += (_, args) =>
            {
                // Nearest-neighbour scaling with smoothing off copies source pixels instead of
                // blending them, so the image's hard black/white edges stay sharp.
                args.Graphics.PageUnit = GraphicsUnit.Pixel;
                args.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                args.Graphics.SmoothingMode = SmoothingMode.None;
                args.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
                args.Graphics.CompositingQuality = CompositingQuality.HighQuality;

                // With OriginAtMargins false, drawing starts at the printable area. Shifting back
                // by the hard margins lines the image up with the physical page corner.
                float shiftX = args.PageSettings.HardMarginX;
                float shiftY = args.PageSettings.HardMarginY;
                args.Graphics.TranslateTransform(-shiftX, -shiftY);
                args.Graphics.DrawImage(image, new RectangleF(0, 0, paperWidth, paperHeight));

                // The counter lives in the closure and is shared by every PrintPage call of this
                // job. The job ends after copyCount pages.
                printedCopies++;
                args.HasMorePages = printedCopies < copyCount;
            };

            document.Print();
            return true;
        }
        catch (Exception ex)
        {
            LastError = "Ошибка печати через Windows-драйвер: " + ex.Message;
            Log.Write($"Ошибка печати через Windows-драйвер: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Prints a card as a front page followed by a back page for each copy, all in one job. Duplex
    /// is requested when the driver supports it; otherwise both sides still go out as consecutive
    /// simplex pages.
    /// </summary>
    public static bool PrintCardImages(string printerName, byte[] frontImageBytes, byte[] backImageBytes,
        double widthMm, double heightMm, int copies, string documentName)
    {
        LastError = "";
        if (string.IsNullOrWhiteSpace(printerName) || frontImageBytes == null || frontImageBytes.Length == 0
            || backImageBytes == null || backImageBytes.Length == 0)
        {
            LastError = $"Windows-драйвер: не заданы изображения обеих сторон карты. PrinterName='{printerName}', " +
                        $"FrontBytes={(frontImageBytes != null ? frontImageBytes.Length : 0)}, BackBytes={(backImageBytes != null ? backImageBytes.Length : 0)}";
            Log.Write(LastError);
            return false;
        }

        try
        {
            using var frontStream = new MemoryStream(frontImageBytes);
            using var backStream = new MemoryStream(backImageBytes);
            using var frontImage = Image.FromStream(frontStream);
            using var backImage = Image.FromStream(backStream);
            using var document = new PrintDocument();

            document.DocumentName = string.IsNullOrWhiteSpace(documentName) ? "UnionLabel" : documentName;
            document.PrinterSettings.PrinterName = printerName;
            document.PrinterSettings.Copies = 1;
            document.OriginAtMargins = false;

            if (!document.PrinterSettings.IsValid)
            {
                LastError = "Windows-драйвер: принтер недоступен для двусторонней печати карты. PrinterName='" + document.PrinterSettings.PrinterName + "'";
                Log.Write(LastError);
                return false;
            }

            int requestedWidth = Math.Max(1, (int)Math.Round(widthMm / 25.4 * 100.0));
            int requestedHeight = Math.Max(1, (int)Math.Round(heightMm / 25.4 * 100.0));
            var paperSize = FindBestPaperSize(document.PrinterSettings, requestedWidth, requestedHeight, out bool landscape);
            document.DefaultPageSettings.PaperSize = paperSize ?? new PaperSize("UnionLabel Card", requestedWidth, requestedHeight);
            document.DefaultPageSettings.Landscape = landscape;
            document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            document.DefaultPageSettings.Color = true;

            // Setting Duplex can throw on some drivers. The failure is logged and printing goes
            // on, so duplexEnabled only records what the driver accepted.
            bool duplexEnabled = false;
            if (document.PrinterSettings.CanDuplex)
            {
                try
                {
                    document.PrinterSettings.Duplex = Duplex.Vertical;
                    // Duplex is read back after the set, so a driver that silently stays at
                    // Simplex is reported as not enabled.
                    duplexEnabled = document.PrinterSettings.Duplex != Duplex.Simplex;
                }
                catch (Exception ex)
                {
                    Log.Write($"Windows-драйвер: не удалось включить duplex для '{printerName}': {ex}");
                }
            }
            else
            {
                Log.Write("Windows-драйвер: принтер '" + printerName + "' не сообщает о поддержке duplex; лицевая и оборотная стороны будут отправлены двумя страницами одного задания.");
            }

            int paperWidth = landscape ? document.DefaultPageSettings.PaperSize.Height : document.DefaultPageSettings.PaperSize.Width;
            int paperHeight = landscape ? document.DefaultPageSettings.PaperSize.Width : document.DefaultPageSettings.PaperSize.Height;
            int copyCount = Math.Max(1, copies);
            // Every copy always takes two pages, so 3 copies give 6 pages in the order F, B, F, B,
            // F, B.
            int totalPages = copyCount * 2;
            int pageIndex = 0;

            Log.Write($"Windows-драйвер: двусторонняя печать карты {document.DocumentName}, printer={document.PrinterSettings.PrinterName}, " +
                      $"card={widthMm:0.###}x{heightMm:0.###} mm, paper='{document.DefaultPageSettings.PaperSize.PaperName}' {paperWidth}x{paperHeight}, landscape={landscape}, canDuplex={document.PrinterSettings.CanDuplex}, " +
                      $"duplex={document.PrinterSettings.Duplex}, duplexEnabled={duplexEnabled}, copies={copyCount}, pages={totalPages}, " +
                      $"front={frontImage.Width}x{frontImage.Height}, back={backImage.Width}x{backImage.Height}");

            document.PrintPage += (_, args) =>
            {
                // Even page indexes get the front and odd ones get the back, keeping each back
                // right after its front.
                Image sourceImage = pageIndex % 2 == 0 ? frontImage : backImage;
                args.Graphics.PageUnit = GraphicsUnit.Pixel;
                args.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                args.Graphics.SmoothingMode = SmoothingMode.None;
                args.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
                args.Graphics.CompositingQuality = CompositingQuality.HighQuality;

                float shiftX = args.PageSettings.HardMarginX;
                float shiftY = args.PageSettings.HardMarginY;
                args.Graphics.TranslateTransform(-shiftX, -shiftY);
                args.Graphics.DrawImage(sourceImage, new RectangleF(0, 0, paperWidth, paperHeight));

                pageIndex++;
                args.HasMorePages = pageIndex < totalPages;
            };

            document.Print();
            return true;
        }
        catch (Exception ex)
        {
            LastError = "Ошибка двусторонней печати карты через Windows-драйвер: " + ex.Message;
            Log.Write($"Ошибка двусторонней печати карты через Windows-драйвер: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Returns the driver paper closest to the requested size in either orientation, or null when
    /// even the closest differs by more than 8 hundredths of an inch in total. landscape is true
    /// only when the rotated fit was closer.
    /// </summary>
    static PaperSize? FindBestPaperSize(PrinterSettings printerSettings, int requestedWidth, int requestedHeight, out bool landscape)
    {
        landscape = false;
        PaperSize? best = null;
        bool bestLandscape = false;
        int bestDiff = int.MaxValue;

        foreach (PaperSize paperSize in printerSettings.PaperSizes)
        {
            // Distance is the sum of absolute width and height differences. For a 228x157 request,
            // paper 157x228 scores 142 in portrait and 0 in landscape, so it is chosen rotated.
            int diffPortrait = Math.Abs(paperSize.Width - requestedWidth) + Math.Abs(paperSize.Height - requestedHeight);
            int diffLandscape = Math.Abs(paperSize.Height - requestedWidth) + Math.Abs(paperSize.Width - requestedHeight);
            bool useLandscape = diffLandscape < diffPortrait;
            int diff = useLandscape ? diffLandscape : diffPortrait;

            // The strict comparisons keep the earlier paper when two score equally, and choose
            // portrait when both orientations score the same.
            if (diff < bestDiff)
            {
                bestDiff = diff;
                best = paperSize;
                bestLandscape = useLandscape;
            }
        }

        // Don't allow the driver to choose a substantially larger page (which leaves empty space).
        // Keep label size tolerance to ~2mm total.
        if (best == null || bestDiff > 8) return null;

        // landscape stays false on the null return, so callers using the custom paper size print
        // in portrait.
        landscape = bestLandscape;
        return best;
    }

    /// <summary>Collects sheet images in a temporary folder and prints them as one job or saves them as PDF.</summary>
    public sealed class PrintBatch : IDisposable
    {
        /// <summary>
        /// Sheets in the order they were added; this order is also the page order of the printed
        /// job and of the PDF.
        /// </summary>
        readonly List<Sheet> sheets = new();
        /// <summary>
        /// Each batch gets its own temporary folder named with a fresh GUID, so two batches never
        /// share image files.
        /// </summary>
        readonly string directory = Path.Combine(Path.GetTempPath(),
            "UnionLabel-print-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// One sheet: paths to its saved PNG images, its size in millimetres, and its copy count,
        /// which is never below 1.
        /// </summary>
        sealed class Sheet
        {
            public string Front = "";
            public string? Back;
            public int Copies;
            public double Width;
            public double Height;
        }

        /// <summary>
        /// Saves the sheet images to disk at once, so each page can later be reloaded from file.
        /// Width or height that is non-finite, zero, or negative throws before anything is written.
        /// </summary>
        public void Add(byte[] front, byte[]? back, double width, double height, int copies)
        {
            if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
                throw new ArgumentOutOfRangeException(nameof(width), "Размеры страницы должны быть положительными.");
            Directory.CreateDirectory(directory);
            // File names are prefixed with the index the new sheet will take, so every sheet's
            // front and back files are distinct within the folder.
            string frontPath = Path.Combine(directory, sheets.Count + "-front.png");
            File.WriteAllBytes(frontPath, front);
            string? backPath = null;
            if (back != null)
            {
                backPath = Path.Combine(directory, sheets.Count + "-back.png");
                File.WriteAllBytes(backPath, back);
            }
            sheets.Add(new Sheet
            {
                Front = frontPath,
                Back = backPath,
                Width = width,
                Height = height,
                Copies = Math.Max(1, copies),
            });
        }

        /// <summary>Submits the whole job and reports false without changing code status after cancel.</summary>
        public bool Print(string printer, string name, Func<bool> cancelled)
        {
            // Runs either the PDF save branch or one driver job covering all sheets. It returns
            // true only when the whole job went through without cancellation; cancellation or a
            // failure returns false and sets LastError.
            LastError = "";
            if (cancelled()) return false;
            // An empty batch counts as success and sends nothing to the printer.
            if (sheets.Count == 0) return true;
            try
            {
                // For this printer name the PDF is built directly with iText after asking for a
                // target file, instead of going through the driver.
                if (string.Equals(printer, "Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase))
                {
                    var dialog = new SaveFileDialog
                    {
                        Filter = "PDF (*.pdf)|*.pdf",
                        DefaultExt = ".pdf",
                        AddExtension = true,
                        FileName = "print.pdf",
                        OverwritePrompt = true,
                    };
                    if (dialog.ShowDialog() != true)
                    {
                        LastError = "Сохранение PDF отменено. Статусы кодов не изменены.";
                        return false;
                    }
                    return SavePdf(dialog.FileName, cancelled);
                }

                using var document = new PrintDocument();
                document.DocumentName = string.IsNullOrWhiteSpace(name) ? "UnionLabel" : name;
                document.PrinterSettings.PrinterName = printer;
                document.PrinterSettings.Copies = 1;
                document.OriginAtMargins = false;
                if (!document.PrinterSettings.IsValid)
                    throw new InvalidOperationException("Принтер недоступен: " + printer);
                // The first sheet sets the job's default page. QueryPageSettings below then
                // re-applies the matching sheet's size before every page, so sheets of different
                // sizes can share one job.
                ConfigurePage(document.DefaultPageSettings, document.PrinterSettings, sheets[0]);
                // Duplex is on for the whole job if any sheet has a back and the printer can; in
                // that job a single-sided sheet gets a blank back page, so the next front starts
                // a new card.
                bool duplex = sheets.Any(s => s.Back != null) && document.PrinterSettings.CanDuplex;
                if (duplex)
                    document.PrinterSettings.Duplex = Duplex.Vertical;
                else
                    document.PrinterSettings.Duplex = Duplex.Simplex;

                int index = 0, copyIndex = 0;
                bool backSide = false, wasCancelled = false;
                // The handler runs before each PrintPage. index has not moved on yet at that
                // point, so it describes the sheet the coming page shows.
                document.QueryPageSettings += (_, e) => ConfigurePage(e.PageSettings, document.PrinterSettings, sheets[index]);
                document.PrintPage += (_, e) =>
                {
                    // A cancellation seen between pages aborts the spool job, and the flag makes
                    // the method report false.
                    if (cancelled()) { wasCancelled = true; e.Cancel = true; return; }
                    var sheet = sheets[index];
                    bool printBack = sheet.Back != null && backSide;
                    // The image is reloaded from disk for every page and disposed straight after,
                    // so only one page image is held at a time.
                    using var image = Image.FromFile(printBack ? sheet.Back! : sheet.Front);
                    var graphics = e.Graphics;
                    graphics.PageUnit = GraphicsUnit.Pixel;
                    graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                    graphics.SmoothingMode = SmoothingMode.None;
                    graphics.PixelOffsetMode = PixelOffsetMode.Half;
                    graphics.CompositingQuality = CompositingQuality.HighQuality;
                    graphics.TranslateTransform(-e.PageSettings.HardMarginX, -e.PageSettings.HardMarginY);
                    // Converts millimetres to hundredths of an inch without rounding; for example,
                    // 40 mm gives 157.48.
                    float w = (float)(sheet.Width / 25.4 * 100), h = (float)(sheet.Height / 25.4 * 100);
                    Log.Write($"Windows batch page: index={index}, copy={copyIndex}, back={printBack}, requested={sheet.Width:0.###}x{sheet.Height:0.###} mm, driverBounds={(e.PageBounds.Width * 0.254):0.###}x{(e.PageBounds.Height * 0.254):0.###} mm, paper={e.PageSettings.PaperSize.PaperName}");
                    // Front pages are always drawn. A back page is drawn only when the sheet has a
                    // back image; in a duplex job a sheet without one gets an empty back page.
                    if (!backSide || printBack) graphics.DrawImage(image, new RectangleF(0, 0, w, h));
                    // After a front with a back, or any front in a duplex job, the next page is its
                    // back; otherwise the copy is done and index moves on after the sheet's last copy.
                    if ((sheet.Back != null || duplex) && !backSide) backSide = true;
                    else
                    {
                        backSide = false;
                        // A copy ends after its back page, or after its front page when no back
                        // page is due. Example: in a duplex job, sheet A with a back and 2 copies,
                        // then sheet B without a back and 1 copy, gives A front, A back, A front,
                        // A back, B front, blank, and then the job ends.
                        if (++copyIndex >= sheet.Copies) { copyIndex = 0; index++; }
                    }
                    // The job stops once index has moved past the last sheet, which happens only
                    // after that sheet's final copy.
                    e.HasMorePages = index < sheets.Count;
                };
                // Cancellation reported by the print controller at the end of the job is folded
                // into the same flag.
                document.EndPrint += (_, e) => wasCancelled |= e.Cancel;
                // The logged page count doubles a sheet's copies when it has a back or when the
                // job is duplex, matching the pages the handler emits.
                Log.Write($"Windows batch: printer={printer}, sheets={sheets.Count}, pages={sheets.Sum(s => (long)s.Copies * (s.Back == null && !duplex ? 1 : 2))}");
                document.Print();
                // All three checks must pass: no cancellation during printing, none requested
                // afterwards, and every sheet fully emitted.
                bool submitted = !wasCancelled && !cancelled() && index == sheets.Count;
                if (!submitted) LastError = "Печать отменена. Статусы кодов не изменены.";
                Log.Write("Windows batch: " + (submitted ? "submitted successfully" : "cancelled"));
                return submitted;
            }
            catch (Exception ex)
            {
                LastError = "Ошибка печати через Windows-драйвер: " + ex.Message;
                Log.Write("Windows batch failed: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Sets one page to the sheet's closest driver paper, or to a custom paper of the exact
        /// size, and clears its margins so the image can cover the full page.
        /// </summary>
        static void ConfigurePage(PageSettings settings, PrinterSettings printer, Sheet sheet)
        {
            int width = Math.Max(1, (int)Math.Round(sheet.Width / 25.4 * 100));
            int height = Math.Max(1, (int)Math.Round(sheet.Height / 25.4 * 100));
            settings.PaperSize = FindBestPaperSize(printer, width, height, out bool landscape)
                ?? new PaperSize("UnionLabel", width, height);
            settings.Landscape = landscape;
            settings.Margins = new Margins(0, 0, 0, 0);
            settings.Color = true;
        }

        /// <summary>
        /// Writes every sheet copy into one PDF whose pages match the sheets' millimetre sizes.
        /// Backs are added as the next page, and sheets without a back get no blank page. An
        /// IOException other than a sharing or lock error escapes to the catch in Print.
        /// </summary>
        bool SavePdf(string path, Func<bool> cancelled)
        {
            // The PDF is built in a hidden temp file in the target folder, so the existing target
            // is only replaced once the new PDF is complete.
            string temp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!,
                ".UnionLabel-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var writer = new PdfWriter(temp))
                using (var pdf = new PdfDocument(writer))
                {
                foreach (var sheet in sheets)
                {
                    // PDF units are points, 72 per inch: 58 mm gives 58 * 72 / 25.4 ≈ 164.4 pt.
                    var pageSize = new PageSize((float)(sheet.Width * 72.0 / 25.4),
                        (float)(sheet.Height * 72.0 / 25.4));
                    for (int copy = 0; copy < sheet.Copies; copy++)
                    {
                        // For each copy the front page comes first, followed by the back page when
                        // the sheet has one.
                        foreach (string imagePath in sheet.Back == null
                            ? new[] { sheet.Front } : new[] { sheet.Front, sheet.Back })
                        {
                            // Cancellation is checked before each page. The exception skips the
                            // replace step, so the target file keeps its old content.
                            if (cancelled()) throw new OperationCanceledException();
                            var page = pdf.AddNewPage(pageSize);
                            var image = new iText.Layout.Element.Image(ImageDataFactory.Create(File.ReadAllBytes(imagePath)));
                            image.SetWidth(pageSize.GetWidth()).SetHeight(pageSize.GetHeight())
                                .SetFixedPosition(0, 0);
                            var canvas = new Canvas(page, pageSize);
                            canvas.Add(image);
                            canvas.Close();
                            // Flushing writes the finished page to the output, so it is not held
                            // in the document until the end.
                            page.Flush();
                        }
                    }
                    Log.Write($"PDF batch sheet: size={sheet.Width:0.###}x{sheet.Height:0.###} mm, copies={sheet.Copies}, duplex={sheet.Back != null}");
                }
                }

                // The writer and the document are already closed at this point, so the temp file
                // is complete before it replaces or becomes the target.
                if (cancelled()) throw new OperationCanceledException();
                // File.Replace swaps in the new content over an existing file; File.Move is used
                // because Replace needs the target to exist already.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
                Log.Write($"PDF batch saved: sheets={sheets.Count}, pages={sheets.Sum(s => (long)s.Copies * (s.Back == null ? 1 : 2))}");
                return true;
            }
            catch (OperationCanceledException)
            {
                LastError = "Сохранение PDF отменено. Статусы кодов не изменены.";
                return false;
            }
            catch (IOException ex) when ((ex.HResult & 0xFFFF) is 32 or 33)
            {
                // The low 16 bits of the HResult are Win32 error 32 (sharing violation) or 33
                // (lock violation), which means another program holds the target file open.
                LastError = "Ошибка печати. Файл открыт в другом приложении. Закройте его и повторите попытку";
                Log.Write("PDF batch failed: " + ex);
                return false;
            }
            finally
            {
                // After a successful move the temp file no longer exists. On any failure it is
                // deleted here, and a delete failure is only logged.
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch (Exception ex) { Log.Write("PDF batch cleanup failed: " + ex.Message); }
            }
        }

        /// <summary>
        /// Deletes the temp folder with all sheet images. Failures are logged, not thrown, so
        /// disposing never interrupts the caller.
        /// </summary>
        public void Dispose()
        {
            try { if (Directory.Exists(directory)) Directory.Delete(directory, true); }
            catch (Exception ex) { Log.Write("Windows batch cleanup failed: " + ex.Message); }
        }
    }
}
