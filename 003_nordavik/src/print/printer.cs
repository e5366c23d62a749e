/*
 * Sends a list of bitmaps to a System.Drawing printer as one print job. print stores the list,
 * sets the target printer and hooks printEvent, which PrintDocument calls for each page. With
 * multiplePages true, each call draws the next bitmap and asks for another page until the list
 * runs out. EndPrint sets a ManualResetEvent, so the caller can choose to block until the job
 * finishes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Threading;
using nordavik.labels.designs;

namespace nordavik.print
{
    class printer
    {
        private string selectedPrinter;
        private List<string> printerNames = new List<string>();
        private List<Bitmap> printGraphics = new List<Bitmap>();
        private int pageNo;
        /// <summary>
        /// This is static and is only set here, so every instance takes the one-bitmap-per-page
        /// branch.
        /// </summary>
        static private bool multiplePages = true;


        public printer()
        {

            System.Drawing.Printing.PrinterSettings printerSettings = new System.Drawing.Printing.PrinterSettings();
            // Starts with the default printer that a fresh PrinterSettings reports.
            this.selectedPrinter = printerSettings.PrinterName;
            foreach (var printer in PrinterSettings.InstalledPrinters)
            {
                this.printerNames.Add(printer.ToString());
            }
        }

        public List<string> getPrinters()
        {
            return this.printerNames;
        }
        public void print(List<Bitmap> bitmaps, string printerName = null, bool wait_till_done = false)
        {
            try
            {
                // The caller's list is stored, not copied, so changing it during the job changes
                // what prints.
                this.printGraphics = bitmaps;

                if (printerName != null)
                    this.selectedPrinter = printerName;

                using ManualResetEvent waitHandle = new ManualResetEvent(false);
                using PrintDocument printDoc = new PrintDocument();
                System.Drawing.Printing.PrinterSettings settings = new System.Drawing.Printing.PrinterSettings();

                printDoc.PrinterSettings = settings;
                printDoc.PrinterSettings.PrinterName = this.selectedPrinter;
                // Reset so a reused instance starts again from the first bitmap.
                pageNo = 0;
                printDoc.PrintPage += new PrintPageEventHandler(this.printEvent);
                printDoc.EndPrint += delegate(object sender, PrintEventArgs e)
                {
                    waitHandle.Set();
                };

                printDoc.Print();
                // Blocks until EndPrint sets the handle. If Print throws, the catch runs and there
                // is no wait.
                if (wait_till_done == true)
                    waitHandle.WaitOne();
            }
            catch (Exception ex)
            {
                new app_logger("application").exception("printer.cs", ex);
            }
        }

        public void wait_done()
        {

        }
        private void printEvent(object sender, PrintPageEventArgs e)
        {
            try
            {
                if (multiplePages == true)
                {
                    // Drawn at the size its resolution gives, in the page's hundredths of an inch:
                    // libgdiplus (Mono) draws DrawImage(bitmap, point) a page unit per pixel.
                    Bitmap bitmap = printGraphics[pageNo];
                    // Size is pixels over dpi times 100: a 4020-pixel label at 2000 dpi becomes
                    // 201 hundredths, about two inches wide, placed at (10, 3).
                    e.Graphics.DrawImage(bitmap, new RectangleF(10, 3, bitmap.Width * 100 / bitmap.HorizontalResolution, bitmap.Height * 100 / bitmap.VerticalResolution));
                    // pageNo increments before the compare: with 4 bitmaps, calls 1 to 3 set true
                    // and call 4 sets false, ending the job. An empty list throws on index 0
                    // instead, and that is logged.
                    e.HasMorePages = (++pageNo < printGraphics.Count);
                }
                else
                {
                    // Stacks every bitmap on one page, 115 units apart.
                    float pos = 0;
                    foreach (var bitmap in printGraphics)
                    {
                        e.Graphics.DrawImage(bitmap, new PointF(115, pos));
                        pos += 115;
                    }
                }
            }
            catch (Exception ex)
            {
                new app_logger("application").exception("printer.cs", ex);
            }
        }
    }
}
