using c_reader;
using iText.IO.Image;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Printing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalneNo.Utilites;
using Image = iText.Layout.Element.Image;

namespace GalneNo
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Prepares output and starts the print job for rows c1 to c2 on a new thread, then returns
        /// at once. The thread restores the print buttons when it ends. When pdf_name is given
        /// together with a server message or a scanned barcode, a PdfWriter, PdfDocument and layout
        /// Document are stored on PreviewElement.print_pelem. From then on PrintRow writes pages
        /// into that PDF instead of sending them to a printer.
        /// </summary>
        public void Print(PrintQueue pq, int c1, int c2, int? copy, WpfUtils.JsonServerMsg msg = null, string pdf_name = null, string barcode = null)
        {

            try
            {
                // The working folder is the PUBLIC documents folder plus UnionLabel, with a
                // tempimg folder inside it. Both are created when missing, before the thread
                // starts. If PUBLIC is not set, Path.Combine throws and the outer catch shows
                // msgb_errprint2.
                string dir = System.IO.Path.Combine(Environment.GetEnvironmentVariable("PUBLIC"), "Documents");
                dir = System.IO.Path.Combine(dir, "UnionLabel");
                // PDF output is set up only when both a source (msg or barcode) and pdf_name are
                // present. A pdf_name alone is ignored and the job goes to the printer.
                if ((msg != null || barcode != null) && pdf_name != null)
                {
                    PreviewElement.print_pelem.pdfname = pdf_name;
                    // The file is checked before PdfWriter opens it. A file held by another
                    // program therefore shows the busy error, and Print returns without starting
                    // the thread or hiding the print button.
                    if (!CanWritePdfFile(PreviewElement.print_pelem.pdfname))
                    {
                        ShowPdfFileBusyError();
                        return;
                    }
                    try
                    {
                        // If creating the writer or the document throws, the exception is logged,
                        // the same busy error is shown and no job starts.
                        PreviewElement.print_pelem.writer = new PdfWriter(PreviewElement.print_pelem.pdfname);
                        PreviewElement.print_pelem.document = new PdfDocument(PreviewElement.print_pelem.writer);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                        ShowPdfFileBusyError();
                        return;
                    }
                    if (PreviewElement.print_pelem.document == null)
                    {
                        MessageBox.Show(Application.Current.Resources["msgb_errprinter"] as string);
                        return;
                    }
                    PreviewElement.print_pelem.document_lay = new iText.Layout.Document(PreviewElement.print_pelem.document);
                    // pdf_manualResetEvent is reset so it stays unsignalled until PrintRow
                    // finishes the last tick. pdf_manualResetEventThrd is set so the first row's
                    // WaitOne in PrintRow passes at once.
                    PreviewElement.print_pelem.pdf_manualResetEvent.Reset();
                    PreviewElement.print_pelem.pdf_manualResetEventThrd.Set();
                }
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                if (!Directory.Exists(dir + "\\" + "tempimg"))
                {
                    Directory.CreateDirectory(dir + "\\" + "tempimg");
                }
                // The name is used only in the log line below: the queue's FullName, then its
                // Name, then the stored PreviewElement.printer when pq is null.
                string selectedPrinterName = pq?.FullName ?? pq?.Name ?? PreviewElement.printer;
                // Sizes and margins are kept in device units. Dividing by PreviewElement.K gives
                // millimetres, which are rounded to three places for the log.
                Log.Write($"Print start: printer='{selectedPrinterName}', range={c1}-{c2}, copy={(copy?.ToString() ?? "null")}, " +
                    $"mode={PreviewElement.print_pelem.PrintMode}, excel={PreviewElement.print_pelem.IsExcelPrint()}, " +
                    $"server={PreviewElement.pelem.server_mode}, scanner={PreviewElement.pelem.scaner_mode}, " +
                    $"label={Math.Round(PreviewElement.print_pelem.PreviewWidth / PreviewElement.K, 3)}x{Math.Round(PreviewElement.print_pelem.PreviewHeight / PreviewElement.K, 3)}mm, " +
                    $"sheet={Math.Round(PreviewElement.print_pelem.SheetLayoutWidth / PreviewElement.K, 3)}x{Math.Round(PreviewElement.print_pelem.SheetLayoutHeight / PreviewElement.K, 3)}mm, " +
                    $"grid={PreviewElement.print_pelem.Ncolumns}x{PreviewElement.print_pelem.Nrows}, " +
                    $"marginLeft={Math.Round(PreviewElement.print_pelem.marginLeft / PreviewElement.K, 3)}mm, " +
                    $"marginLeft2={Math.Round(PreviewElement.print_pelem.marginLeft2 / PreviewElement.K, 3)}mm, " +
                    $"marginTop={Math.Round(PreviewElement.print_pelem.marginTop / PreviewElement.K, 3)}mm, " +
                    $"lang=zpl:{PreviewElement.zpl}, tspl:{PreviewElement.tspl}, epl:{PreviewElement.epl}, slcs:{PreviewElement.slcs}, pgl:{PreviewElement.pgl}");
                ResetProgress();
                // While the job runs the busy button and the progress bar stand in for the print
                // button; the thread puts them back when it ends.
                enablePrinter.IsEnabled = false;
                enablePrinter.Visibility = Visibility.Hidden;
                disablePrinter.Visibility = Visibility.Visible;
                Progresss.Visibility = Visibility.Visible;
                // The thread body runs off the UI thread, so every change to controls or bound
                // properties inside it goes through Application.Current.Dispatcher.Invoke.
                printing = new Thread(delegate ()
                {
                    try
                    {
                        // The command1 file is sent first, and only when it is set and g is less
                        // than the row count c2 - c1 + 1. The printer state is refreshed after
                        // sending it.
                        if (!string.IsNullOrEmpty(PreviewElement.pelem.command1) && g < (c2 - c1 + 1))
                        {
                            PreviewElement.FileToPrinter(PreviewElement.pelem.command1, pq, copy);
                            LabelEngineDecider.RefreshPrinter(pq.Name);
                            // When a second command is configured, the thread pauses two seconds
                            // after sending the first one.
                            if (!string.IsNullOrEmpty(PreviewElement.pelem.command2))
                            {
                                Thread.Sleep(2000);
                            }
                        }
                        // threadPrint renders each row of c1..c2-1 (each ticket of msg, the scanned
                        // code), lays out the sheets with their copies and marks ChZ codes printed.
                        threadPrint(c1, c2, copy, barcode, pq, null, msg);
                        // CopyNum goes back to "1" once the rows are done. It is set through the
                        // dispatcher because the thread must not touch window state directly.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            CopyNum = "1";
                        });
                        Thread.Sleep(2000);
                        // End_print runs after a two-second pause, but not for dot-matrix output
                        // and not when end_print is already true. It then sets end_print so it is
                        // not run again.
                        if (!PreviewElement.print_pelem.IsDotMatrixPrint() && !end_print)
                        {
                            End_print();
                            end_print = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure anywhere in the job is logged and reported through
                        // HidKeyboardMsgError. The restore block below sits after the catch, so it
                        // still runs.
                        Log.Write(ex);
                        HidKeyboardMsgError();
                    }
                    // The restore block runs on success and on failure. It adds a null entry to
                    // print_q and rebinds Main to it. Create is hidden in server mode and shown
                    // otherwise, and the print button replaces the busy button and progress bar
                    // again.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        print_q.Enqueue(null);
                        Main.ItemsSource = print_q;
                        if (PreviewElement.pelem.server_mode)
                        {
                            MainWindow.mw.Create.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            MainWindow.mw.Create.Visibility = Visibility.Visible;
                        }
                        LIG.Visibility = Visibility.Visible;
                        Progresss.Visibility = Visibility.Hidden;
                        enablePrinter.Visibility = Visibility.Visible;
                        disablePrinter.Visibility = Visibility.Hidden;
                        enablePrinter.IsEnabled = true;
                        // selectedPrinter is cleared at the end of every job, whether it succeeded
                        // or failed.
                        selectedPrinter = null;
                    });
                });
                // Errors raised after this point happen inside the thread and are handled there,
                // not by the catch below.
                printing.Start();
            }
            catch (Exception ex)
            {
                // Only setup failures reach this handler, such as folder creation or the logging
                // of sizes. The thread has not been started in that case.
                Log.Write(ex);
                MessageBox.Show(Application.Current.Resources["msgb_errprint2"] as string);
            }
        }

        /// <summary>
        /// Renders the back side of a card template to PNG bytes at the given pixel size. It
        /// returns null when there is no print element, the template is not a card, or the card has
        /// no back content. The shared print element is switched to side 1 for the capture, and the
        /// finally block always switches it back and refreshes the hidden preview, so the front
        /// image of later rows is not affected.
        /// </summary>
        private byte[] RenderCardBackSideForPrint(int pixelWidth, int pixelHeight)
        {
            PreviewElement pelem = PreviewElement.print_pelem;
            if (pelem == null || !pelem.IsCard || !pelem.HasCardBackContent)
            {
                return null;
            }

            int originalSide = pelem.CardSide;
            try
            {
                if (pelem.CardSide != 1)
                {
                    pelem.SwitchCardSide(1);
                }

                // After the side switch, the items, all bindings and the background binding of the
                // hidden preview are refreshed and laid out again. Without this, the capture could
                // still show the previous side.
                ICpreviewHid.Items.Refresh();
                WpfUtils.RecursiveUpdateAllBindings(bPreviewHid);
                (bPreviewHid.GetBindingExpression(Panel.BackgroundProperty))?.UpdateTarget();
                ICpreviewHid.UpdateLayout();
                bPreviewHid.UpdateLayout();

                // The image is taken from the hidden preview bPreviewHid, not from the visible
                // one. The stream is disposed after its bytes are copied out.
                using (MemoryStream ms = WpfUtils.SaveControlImagePng(mw, bPreviewHid, pixelWidth, pixelHeight, false))
                {
                    byte[] result = ms.ToArray();
                    Log.Write($"Card back render: bytes={result.Length}, pixels={pixelWidth}x{pixelHeight}");
                    return result;
                }
            }
            finally
            {
                // The finally block also runs when rendering throws. It restores the original side
                // and repeats the refresh, so the hidden preview matches that side again.
                if (pelem.CardSide != originalSide)
                {
                    pelem.SwitchCardSide(originalSide);
                }
                ICpreviewHid.Items.Refresh();
                WpfUtils.RecursiveUpdateAllBindings(bPreviewHid);
                (bPreviewHid.GetBindingExpression(Panel.BackgroundProperty))?.UpdateTarget();
                ICpreviewHid.UpdateLayout();
                bPreviewHid.UpdateLayout();
            }
        }

        /// <summary>
        /// Renders the current sheet preview (bPreviewMany) and sends it by the first matching
        /// path: into an open PDF document, as a RAW template, through the Windows driver (either
        /// at once or into windowsBatch), or as a RAW raster script. The rendering runs on the UI
        /// thread through Dispatcher.Invoke because it reads controls. For the two RAW paths, the
        /// file write and the send to the printer run afterwards on the calling thread. tick and
        /// mode are used only in the error log.
        /// </summary>
        public void PrintRow(string file, PrintQueue pq, int? copy, ref int counter, int dpi,
            int tick, bool last_tick, int mode, bool end_print_only = false,
            WindowsDriverPrintHelper.PrintBatch windowsBatch = null)
        {
            // A batch call made only to finish the job (end_print_only) with a counter of 0 has
            // nothing to send, so it returns before any rendering.
            if (windowsBatch != null && end_print_only && counter == 0)
            {
                return;
            }

            try
            {
                Application.Current.Dispatcher.Invoke(new Action(()=> {
                    TvBox.Items.Refresh();
                bPreviewMany.UpdateLayout();
                 // Width and Height are in device units; dividing by K gives millimetres, as the
                 // trailing comments note.
                 double bPreviewManyWidth = bPreviewMany.Width / PreviewElement.K; // mm
                 double bPreviewManyHeight = bPreviewMany.Height / PreviewElement.K; // mm

                // PDF output uses dpiPDF instead of the dpi argument. Pixels are millimetres /
                // 25.4 * dpi, truncated and at least 1. For example, a 100 x 50 mm sheet at 203
                // dpi gives 799 x 399 pixels.
                int currentDpi = PreviewElement.print_pelem.document != null ? PreviewElement.print_pelem.dpiPDF : dpi;
                int pixelWidth = Math.Max(1, (int)(bPreviewManyWidth / 25.4 * currentDpi));
                int pixelHeight = Math.Max(1, (int)(bPreviewManyHeight / 25.4 * currentDpi));
                Log.Write($"PrintRow layout: mode={PreviewElement.print_pelem.PrintMode}, columns={PreviewElement.print_pelem.Ncolumns}, " +
                    $"rows={PreviewElement.print_pelem.Nrows}, marginTop={Math.Round(PreviewElement.print_pelem.marginTop / PreviewElement.K, 3)}mm, " +
                    $"canvas={bPreviewManyWidth:0.###}x{bPreviewManyHeight:0.###}mm, pixels={pixelWidth}x{pixelHeight}, dpi={currentDpi}");




                    // The PDF branch is tested first, so while a document is open nothing goes to
                    // a printer, whatever PrintMode says.
                    if (PreviewElement.print_pelem.document != null)
                    {
                        if (PreviewElement.print_pelem.pagesize == null)
                        {
                            PreviewElement.print_pelem.pagesize = PageSize.A4;
                        }
                        // Waits until the previous row's pages have been added. For the first row
                        // the event was already set in Print. This keeps pages in row order.
                        PreviewElement.print_pelem.pdf_manualResetEventThrd.WaitOne();
                        using (MemoryStream imageStream = WpfUtils.SaveControlImagePdfMono(bPreviewMany, pixelWidth, pixelHeight, false))
                        {
                            // Points are millimetres / 25.4 * 72, so 100 mm gives about 283.46
                            // points.
                            float pointsWidth = (float)(bPreviewManyWidth / 25.4 * 72.0);
                            float pointsHeight = (float)(bPreviewManyHeight / 25.4 * 72.0);


                            PageSize pageSize;
                            // A page size of 0 x 0 counts as unset. Each page is then exactly the
                            // size of the sheet image, and the image is placed at 0,0.
                            if (PreviewElement.print_pelem.pagesize.GetHeight() == 0 && PreviewElement.print_pelem.pagesize.GetWidth() == 0)
                            {
                                pageSize = new PageSize(pointsWidth, pointsHeight);
                            }
                            else
                            {
                                pageSize = PreviewElement.print_pelem.pagesize;
                            }
                            // width_fileds is taken as millimetres and converted at 2.83465 points
                            // per mm. The image sits that far from the left and top edges, because
                            // PDF y runs up from the bottom. Example: 10 mm gives 28.35 pt, so on
                            // A4 (842 pt high) an image 283.46 pt high gets y = 842 - 28.35 -
                            // 283.46 = 530.19.
                            float offset = PreviewElement.print_pelem.width_fileds * 2.83465f;

                            float x = offset;
                            float y = pageSize.GetHeight() - offset - pointsHeight;

                            // Reset here, before the write is started, so the next row's WaitOne
                            // blocks until this row's pages are added.
                            PreviewElement.print_pelem.pdf_manualResetEventThrd.Reset();
                            // Pages are added on a pool task so the dispatcher call can return
                            // before the PDF work ends. The next row's WaitOne provides the
                            // ordering.
                            Task.Run(() =>
                            {
                                try
                                {
                                    // The finally block sets the event again even if page
                                    // creation throws, so the next row cannot wait forever.
                                    ImageData imageData = ImageDataFactory.Create(imageStream.ToArray());
                                    // One page is added per copy. When copy is null, i < copy is
                                    // false and no page is added.
                                    for (int i = 0; i < copy; i++)
                                    {
                                        try
                                        {
                                            iText.Layout.Canvas canvas = new iText.Layout.Canvas(
                                                PreviewElement.print_pelem.document.AddNewPage(pageSize),
                                                pageSize);

                                            Image image = new Image(imageData);
                                            image.SetAutoScale(false)
                                              .SetWidth(pointsWidth)
                                              .SetHeight(pointsHeight);


                                            if (PreviewElement.print_pelem.pagesize.GetHeight() == 0 && PreviewElement.print_pelem.pagesize.GetWidth() == 0) // если не заполнены размеры
                                            {
                                                image.SetFixedPosition(0, 0);
                                            }
                                            else
                                            {
                                                image.SetFixedPosition(x, y);
                                            }

                                            canvas.Add(image);
                                            canvas.Close();

                                            // Each page written advances progress by Ncolumns *
                                            // Nrows labels.
                                            UpdateProgress(PreviewElement.print_pelem.Ncolumns * PreviewElement.print_pelem.Nrows);
                                        }
                                        catch (Exception exc)
                                        {
                                            // A failed page is logged and the loop goes on to the
                                            // next copy.
                                            Log.Write(exc);
                                        }

                                    }
                                    PreviewElement.print_pelem.pdf_manualResetEventThrd.Set();
                                }
                                catch (Exception exc)
                                {
                                    Log.Write(exc);
                                }
                                finally
                                {

                                    PreviewElement.print_pelem.pdf_manualResetEventThrd.Set();
                                    // pdf_manualResetEvent is set only after the last row's pages,
                                    // which marks the whole PDF as written.
                                    if (last_tick)
                                    {
                                        PreviewElement.print_pelem.pdf_manualResetEvent.Set();
                                    }
                                }
                            });
                        }


                    }
                    else if(PreviewElement.print_pelem.PrintMode == PrinterMode.RAW)
                {
                        Log.Write($"PrintRow: RAW template branch, printer='{PreviewElement.printer}', copy={copy}");
                        // RAW template path: MakeRawPrintTemplate builds the script text into
                        // script_many. It is written to file and sent after the dispatcher call.
                        PreviewElement.script_many = PreviewElement.print_pelem.MakeRawPrintTemplate(copy);
                    }
                    else if (PreviewElement.print_pelem.PrintMode == PrinterMode.WINDOWS)
                    {
                        Log.Write($"PrintRow: Windows driver branch, printer='{PreviewElement.printer}', copy={copy}, size={bPreviewManyWidth}x{bPreviewManyHeight}mm, pixels={pixelWidth}x{pixelHeight}");
                        // The PNG is copied from the capture stream into a second stream and then
                        // into a byte array, which is used for printing or batching.
                        using (MemoryStream imageStream = WpfUtils.SaveControlImagePng(mw, bPreviewMany, pixelWidth, pixelHeight, false))
                        using (MemoryStream printStream = new MemoryStream())
                        {
                            imageStream.Position = 0;
                            imageStream.CopyTo(printStream);
                            Log.Write($"PrintRow: Windows image bytes={printStream.Length}");
                            byte[] imageBytes = printStream.ToArray();
                            // This is null unless the template is a card with back content. A null
                            // value means a one-sided print.
                            byte[] cardBackBytes = RenderCardBackSideForPrint(pixelWidth, pixelHeight);
                            // In batch mode the images are only collected. The copy count is
                            // Math.Max(1, copy ?? 1), so null, 0 or -3 become 1 and 3 stays 3.
                            if (windowsBatch != null)
                            {
                                windowsBatch.Add(
                                    imageBytes,
                                    cardBackBytes,
                                    bPreviewManyWidth,
                                    bPreviewManyHeight,
                                    Math.Max(1, copy ?? 1));
                            }
                            else if (!(cardBackBytes == null
                                ? WindowsDriverPrintHelper.PrintImage(
                                    PreviewElement.printer,
                                    imageBytes,
                                    bPreviewManyWidth,
                                    bPreviewManyHeight,
                                    Math.Max(1, copy ?? 1),
                                    PreviewElement.print_pelem.Name)
                                : WindowsDriverPrintHelper.PrintCardImages(
                                    PreviewElement.printer,
                                    imageBytes,
                                    cardBackBytes,
                                    bPreviewManyWidth,
                                    bPreviewManyHeight,
                                    Math.Max(1, copy ?? 1),
                                    PreviewElement.print_pelem.Name)))
                            {
                                MessageBox.Show(
                                    string.IsNullOrWhiteSpace(WindowsDriverPrintHelper.LastError)
                                        ? UiText.Get("print_driver_error")
                                        : WindowsDriverPrintHelper.LastError,
                                    UiText.Get("print_windows"));
                            }
                            else if (copy != null)
                                UpdateProgress(PreviewElement.print_pelem.Ncolumns * PreviewElement.print_pelem.Nrows * copy.Value);
                            else
                                UpdateProgress(PreviewElement.print_pelem.Ncolumns * PreviewElement.print_pelem.Nrows);
                        }
                    }
                    else
                    {
                        Log.Write($"PrintRow: RAW raster branch, printer='{PreviewElement.printer}', mode={PreviewElement.print_pelem.PrintMode}, copy={copy}");
                        // All other modes build a raster script from the sheet with
                        // MakeTemplateForFileManyImage. It gets the RFID element and the dpi
                        // argument, not dpiPDF.
                        PreviewElement.script_many = PreviewElement.print_pelem.MakeTemplateForFileManyImage(bPreviewMany, copy, PreviewElement.print_pelem.element_rfid, dpi);


                    }



                // Each template's ImageData is released and the list is emptied after every path,
                // so the next row starts with no templates. A failure on one entry is logged and
                // the rest are still cleared.
                foreach (WTemplateBind.MovieData md in PreviewElement.print_pelem.templates)
                {


                    try
                    {
                        md.ImageData = null;
                    }
                    catch (Exception exc)
                    {
                        Log.Write(exc);
                    }
                }
                PreviewElement.print_pelem.templates.Clear();
            }));
                // This is reached only when the dispatcher call did not throw, since Invoke passes
                // exceptions from the delegate on to this thread.
                counter = 0;
                // PDF and Windows output were already handled inside the dispatcher call and
                // script_many was not rebuilt, so both paths end here.
                if (PreviewElement.print_pelem.document != null)
                {
                    return;
                }
                if (PreviewElement.print_pelem.PrintMode == PrinterMode.WINDOWS)
                {
                    return;
                }
                // The script is encoded in code page 1251. It is written to file first, and then
                // the same bytes go to the printer with the last_tick and end_print_only flags.
                byte[] scriptBytes = System.Text.Encoding.GetEncoding(1251).GetBytes(PreviewElement.script_many);
                File.WriteAllBytes(file, scriptBytes);
                PreviewElement.FileToPrinter(scriptBytes, pq, copy, last_tick, end_print_only);
                if (copy != null)
                    UpdateProgress(PreviewElement.print_pelem.Ncolumns * PreviewElement.print_pelem.Nrows * copy.Value);
                else
                    UpdateProgress(PreviewElement.print_pelem.Ncolumns * PreviewElement.print_pelem.Nrows);
            }
            catch (Exception ex)
            {
                // The error is logged with the row state. Outside batch mode the row is dropped
                // and the caller continues. In batch mode it is rethrown so the batch caller sees
                // the failure.
                Log.Write(
                    $"PrintRow error: stage row render/send, tick={tick}, last_tick={last_tick}, modeArg={mode}, printMode={PreviewElement.print_pelem.PrintMode}, " +
                    $"copy={copy?.ToString() ?? "null"}, counter={counter}, dpi={dpi}, end_print_only={end_print_only}, printer='{PreviewElement.printer}', " +
                    $"templates={PreviewElement.print_pelem.templates?.Count ?? 0}, scriptLength={PreviewElement.script_many?.Length ?? 0}, exception={ex}");
                if (windowsBatch != null)
                {
                    throw;
                }
            }
        }

        private void exit_Click(object sender, RoutedEventArgs e)
        {
            // Closes the main window.
            Close();
        }
        private void Editor_Click(object sender, RoutedEventArgs e)
        {
        }

        private void Table_Click(object sender, RoutedEventArgs e)
        {
            OpenTable();
        }
        private void DBase_Click(object sender, RoutedEventArgs e)
        {
        }
        private void tbSzie_field_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
        }
        private void tbLine_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        private void tbWidth_TextChanged(object sender, TextChangedEventArgs e)
        {
        }


        private void tbWidthStore_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void tbSizeTemplate_MouseWheelX(object sender, MouseWheelEventArgs e)
        {
        }

        private void tbSizeTemplate_MouseWheelY(object sender, MouseWheelEventArgs e)
        {
        }

        private void tbSizeTemplate_KeyDownX(object sender, KeyEventArgs e)
        {
        }

        private void tbSizeTemplate_KeyDownY(object sender, KeyEventArgs e)
        {
        }

        private void tbSizeTemplate_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        private void AngleSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
        }

        /// <summary>
        /// Scales the preview to the slider value / 100, so 150 gives a zoom of 1.5. It does
        /// nothing while bPreview is null. The zoom is applied to bPreviewAll.
        /// </summary>
        private void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (bPreview == null)
                return;

            bPreviewAll.Zoom((float)e.NewValue / 100f);


            // Group elements are removed and the selection is dropped, so no selection outlives
            // the zoom change. In-place editing ends only when the mouse is not over the edited
            // label.
            PreviewElement.pelem.Elements.RemoveAll(element => element.id == PrintElement.ID_GROUP);
            PreviewElement.pelem.lastElement = null;
            if (editingInPlace && PreviewElement.pelem.curElement != null && PreviewElement.pelem.curLabel != null && !PreviewElement.pelem.curLabel.IsMouseOver)
            {
                // editingInPlace is cleared only when MakeElementUnEditable reports success.
                // curElement and curLabel are cleared either way.
                if (PreviewElement.MakeElementUnEditable(PreviewElement.pelem.curLabel, AddText))
                    editingInPlace = false;
                PreviewElement.pelem.curElement = null;
                PreviewElement.pelem.curLabel = null;
            }
            if (PreviewElement.pelem.curElement != null)
                PreviewElement.pelem.curElement = null;

            // The ruler is redrawn last, after the zoom and the selection state have both changed.
            RefreshCanvasRuler();
        }

        /// <summary>
        /// Gathers the code at row tick from every dchz element in elements_ref_excel and passes
        /// the list, with the template name, to ChzCodeStore.MarkPrinted. Elements with no values,
        /// or with fewer than tick + 1 values, are skipped. For example, tick 2 takes each
        /// element's third value. An empty list is still passed on. Errors are logged, not thrown,
        /// so printing goes on.
        /// </summary>
        private void MarkChzCodesPrinted(int tick)
        {
            try
            {
                List<string> codes = new List<string>();
                foreach (PrintElement elem in PreviewElement.print_pelem.elements_ref_excel)
                {
                    if (elem.dchz && elem.values != null && tick >= 0 && tick < elem.values.Count)
                    {
                        codes.Add(elem.values[tick]);
                    }
                }
                ChzCodeStore.MarkPrinted(codes, PreviewElement.print_pelem.Name);
            }
            catch (Exception exc)
            {
                Log.Write(exc);
            }
        }
        private void lv_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Adds a line element and selects it. Clicks where the source button is not under the
        /// mouse, such as keyboard activation, are ignored, and the button stops taking focus. The
        /// line is inserted at index 0, whereas text, RFID and barcode elements are appended at the
        /// end.
        /// </summary>
        private void AddLine_Click(object sender, RoutedEventArgs e)
        {
            if (!(e.Source as Button).IsMouseOver)
                return;
            (e.Source as Button).Focusable = false;

            g += 20;
            PreviewElement.pelem.Elements.Insert(0, PreviewElement.pelem.curElement = new PrintElement(PrintElement.GetGuid(), PrintElement.ID_LINE, 0, 0, 20, 1, 35, 3, "", 0, 0, "Segoe UI", "Normal", "Normal", null, null, true));
            PreviewElement.pelem.OnPropertyChanged("Elements");
            ICpreview.Items.Refresh();
            ICpreviewHid.Items.Refresh();
            // Items are refreshed first so the new element's container exists before it is looked
            // up by GUID as the current label.
            PreviewElement.pelem.curLabel = WpfUtils.FindUid(ICpreview, PreviewElement.pelem.curElement.GUID) as Grid;
        }

        /// <summary>
        /// Adds a rectangle element at index 0 and selects it. It uses the same mouse-over guard
        /// and the same refresh-then-find-by-GUID order as AddLine_Click.
        /// </summary>
        private void AddRect_Click(object sender, RoutedEventArgs e)
        {
            if (!(e.Source as Button).IsMouseOver)
                return;
            (e.Source as Button).Focusable = false;

            g += 20;
            PreviewElement.pelem.Elements.Insert(0, PreviewElement.pelem.curElement = new PrintElement(PrintElement.GetGuid(), PrintElement.ID_RECT, 0, 0, 20, 1, 20, 10, "", 0, 0, "Segoe UI", "Normal", "Normal", null, null, true));
            PreviewElement.pelem.OnPropertyChanged("Elements");
            ICpreview.Items.Refresh();
            ICpreviewHid.Items.Refresh();
            PreviewElement.pelem.curLabel = WpfUtils.FindUid(ICpreview, PreviewElement.pelem.curElement.GUID) as Grid;
        }
        /// <summary>
        /// Appends a text element whose initial text is the m_enter_text resource, selects it and
        /// finds its label after the refresh.
        /// </summary>
        private void AddText_Click(object sender, RoutedEventArgs e)
        {
            if (!(e.Source as Button).IsMouseOver)
                return;
            (e.Source as Button).Focusable = false;

            g += 20;
            PreviewElement.pelem.Elements.Add(PreviewElement.pelem.curElement = new PrintElement(PrintElement.GetGuid(), PrintElement.ID_TEXT, 0, 0, 20, 1, 35, 7, Application.Current.Resources["m_enter_text"] as string, 0, 0, "Segoe UI", "Normal", "Normal", null, null, true));
            PreviewElement.pelem.OnPropertyChanged("Elements");
            ICpreview.Items.Refresh();
            ICpreviewHid.Items.Refresh();
            PreviewElement.pelem.curLabel = WpfUtils.FindUid(ICpreview, PreviewElement.pelem.curElement.GUID) as Grid;
        }
        /// <summary>
        /// Only one RFID element is allowed. A second click shows msgb_errrfidadd and selects the
        /// existing element instead of adding another.
        /// </summary>
        private void AddRfid_Click(object sender, RoutedEventArgs e)
        {
            if (!(e.Source as Button).IsMouseOver)
                return;
            (e.Source as Button).Focusable = false;
            if (PreviewElement.pelem.element_rfid != null)
            {
                MessageBox.Show(Application.Current.Resources["msgb_errrfidadd"] as string);
                PreviewElement.pelem.curElement = PreviewElement.pelem.element_rfid;
                return;
            }
            g += 20;
            // The new element is stored as the current element and also as element_rfid, which the
            // raster path in PrintRow passes to the template builder. Unlike the line, rectangle
            // and text handlers, this one does not set curLabel.
            PreviewElement.pelem.Elements.Add(PreviewElement.pelem.curElement = PreviewElement.pelem.element_rfid = new PrintElement(PrintElement.GetGuid(), PrintElement.ID_RFID, 0, 0, 16, 0, 8, 6, "123456789ABC", 0, 0, "Segoe UI", "Normal", "Normal", null, "rfid.png", true));
            PreviewElement.pelem.OnPropertyChanged("Elements");
            ICpreview.Items.Refresh();
            ICpreviewHid.Items.Refresh();
        }
        /// <summary>
        /// Appends a barcode element and makes it the current element. As with the RFID handler,
        /// curLabel is not set.
        /// </summary>
        private void AddBar_Click(object sender, RoutedEventArgs e)
        {
            if (!(e.Source as Button).IsMouseOver)
                return;
            (e.Source as Button).Focusable = false;

            g += 20;
            PreviewElement.pelem.Elements.Add(PreviewElement.pelem.curElement = new PrintElement(PrintElement.GetGuid(), PrintElement.ID_BAR, 0, 0, 16, 0, 40, 34, "0000000000000", 0, 0, "Segoe UI", "Normal", "Normal", null, null, true));
            PreviewElement.pelem.OnPropertyChanged("Elements");
            ICpreview.Items.Refresh();
            ICpreviewHid.Items.Refresh();
        }
    }
}
