/*
 * Prints a range of label rows on a background path: it substitutes each row's data into the
 * hidden preview, renders that preview to a bitmap at the printer's resolution, and groups the
 * bitmaps into sheets that PrintRow sends out. Rows get their values from a server message, a
 * scanned barcode, Excel columns or the manual copy table, and their label counts come from the
 * same source. Windows-driver printing without a PDF collects every sheet into one batch that is
 * submitted once after the loop; other modes print sheet by sheet. Stage, row and copy-count
 * variables are updated as the work moves along so that a failure can be reported precisely. The
 * finally block closes any PDF output, releases the queue and re-enables the print button.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using GalneNo.Utilites;
using static GalneNo.WTemplateBind;
using c_reader;
using static c_reader.PreviewElement;

namespace GalneNo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the latest counter-reset timer created at the end of threadPrint; each print run
        /// overwrites it with a new one.
        /// </summary>
        private Timer progressResetTimer;

        /// <summary>
        /// Prints rows c1 (inclusive) to c2 (exclusive), each copy times when copy is set. A
        /// non-null msg replaces the range with all of its tickets, and a non-null barcode is
        /// written into scanner-bound elements. Controls are touched through Dispatcher.Invoke, and
        /// ex_print is checked before each row so printing can be stopped between rows.
        /// </summary>
        public void threadPrint(int c1, int c2, int? copy, string barcode = null, PrintQueue pq = null, PrintTicket pt = null, WpfUtils.JsonServerMsg msg = null)
        {
            // These three are only for diagnostics: the catch block reports the last stage, row
            // and copy count reached.
            var currentPrintStage = "старт";
            var currentPrintTick = -1;
            var currentPrintRowCopies = 0;
            // Render scratch folder in the user temp path; it is recreated before each row if it
            // was removed.
            var dir = Path.GetTempPath() + "/unionlabels";
            int counter = 0;
            // Both names split at the first dot to the title "temptemplate", which is used for
            // every queued cell.
            var fname = print_pelem.document == null ? "temptemplate.prn" : "temptemplate.pdf";
            // Read once so the batch submission and the error text name the same printer even if
            // the global changes later.
            var selectedPrinterName = PreviewElement.printer;
            // A batch exists only for Windows-driver printing with no PDF document open; otherwise
            // it stays null and sheets print directly. Being a using declaration, it is disposed
            // when the method returns, after the finally block.
            using var windowsBatch = PreviewElement.print_pelem.PrintMode == PrinterMode.WINDOWS && PreviewElement.print_pelem.document == null
                ? new Utilites.WindowsDriverPrintHelper.PrintBatch()
                : null;
            try
            {
                // Rows whose labels went into the Windows batch; their codes are marked printed
                // only once the batch is actually submitted.
                var submittedTicks = new List<int>();
                currentPrintStage = "Инициализация печатного потока";
                // print_go is set before the button update so that the button is disabled for the
                // whole run.
                print_pelem.print_go = true;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    print_pelem.templates.Clear();
                    BtnPrint.IsEnabled = !print_pelem.print_go;
                });

                // In server mode the requested range is ignored and every ticket in the message is
                // printed.
                if (msg != null)
                {
                    c1 = 0;
                    c2 = msg.tickets.Count;
                }
                //сперва рассчитаем сколько всего этикеток
                int num_labels = 0;
                currentPrintStage = "Расчет количества этикеток";
                int tick_numerator = 0; //для нумератора используем оффсет
                // First pass only totals labels for the progress bar. A count of 0 skips the row
                // and a negative count is treated as 1. If the lookup throws (for example an index
                // past the copy table), the row counts as 1.
                for (var tick = c1; tick < c2; tick++)

                {
                    var rowCopies = 1;
                    try
                    {
                        if (msg == null)
                        {
                            rowCopies = print_pelem.copy_print_row[tick];
                        }
                        else
                        {
                            rowCopies = msg.tickets.ToArray()[tick].copy;
                        }

                        if (rowCopies <= 0)
                        {
                            if (rowCopies == 0) continue;
                            rowCopies = 1;
                        }
                    }
                    catch (Exception) { }

                    num_labels = num_labels + rowCopies;
                }
                if (copy != null)
                {
                    // Example: 6 labels with copy 4 give all_labels_print = 24, the total that
                    // the progress counts up to; the sheet split below divides each row's own
                    // count by Ncolumns*Nrows.
                    print_pelem.all_labels_print = num_labels * copy.Value;
                }
                else
                {
                    print_pelem.all_labels_print = num_labels;
                }
                // Second pass does the real work row by row, with the same copy-count rules as the
                // first pass.
                for (var tick = c1; tick < c2; tick++)
                {
                    currentPrintTick = tick;
                    currentPrintRowCopies = 0;
                    currentPrintStage = "Подготовка данных строки";
                    //подмена значений в элементах взамен печати с крадла серверного сообщения
                    if (ex_print == false) break;
                    // Each substitution keeps the previous value in oldvalue before it is
                    // overwritten. Invoke is synchronous, so the lambda reads the current tick.
                    if (msg != null)
                    {

                        // Server fields are matched to elements by alias; a missing alias in a
                        // ticket throws and ends the run through the general catch.
                        foreach (var element in print_pelem.elements_ref_server)
                        {
                            element.oldvalue = element.value;
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                element.value = msg.tickets.ToArray()[tick].fields[element.alias];
                            });
                        }
                    }
                    if (barcode != null)
                    {
                        foreach (var element in print_pelem.elements_ref_scaner)
                        {
                            element.oldvalue = element.value;
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                element.value = barcode;
                            });
                        }
                    }
                    // Excel elements take the value at the same index as the row, so values must
                    // have at least c2 entries.
                    if (print_pelem.IsExcelPrint())
                    {
                        foreach (var element in print_pelem.elements_ref_excel)
                        {
                            element.oldvalue = element.value;
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                element.value = element.values.ToArray()[tick];
                            });
                        }
                    }
                    // 203 is the fallback used when the resolution cannot be read.
                    int dpi = 203;
                    currentPrintStage = "Обновление скрытого превью";

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Every loop pass writes the same value, so the loops only decide whether
                        // the numerator is set at all: with no numerator elements it is left as
                        // is.
                        foreach (var element in print_pelem.elements_ref_numerator)
                        {
                            print_pelem.numerator = (uint)(tick_numerator + 1);
                        }
                        foreach (var element in pelem.elements_ref_numerator)
                        {
                            pelem.numerator = (uint)(tick_numerator + 1);
                        }
                        // Counts from the first row processed, not from c1: starting at c1 = 5
                        // still gives numerator 1 on the first label. Rows later skipped for zero
                        // copies also advance it.
                        tick_numerator++;
                        // The RFID and reference-image labels are hidden before the preview is
                        // captured below.
                        if (print_pelem.element_rfid != null && print_pelem.element_rfid.label != null)
                            print_pelem.element_rfid.label.Visibility = Visibility.Hidden;
                        if (print_pelem.element_image_reference != null && print_pelem.element_image_reference.label != null)
                            print_pelem.element_image_reference.label.Visibility = Visibility.Hidden;
                        // Auto-fit and the background binding are refreshed and layout is forced
                        // so the capture reflects the newly substituted values.
                        print_pelem.AutoFitText = pelem.AutoFitText;
                        print_pelem.RefreshAutoFitText();
                        bPreviewHid.GetBindingExpression(Panel.BackgroundProperty)?.UpdateTarget();
                        bPreviewHid.UpdateLayout();
                        // Windows mode asks the driver; other modes read the queue ticket. Any
                        // failure, including a null pq, falls back to 203.
                        try
                        {
                            if (print_pelem.PrintMode == PrinterMode.WINDOWS)
                                dpi = Utilites.WindowsDriverPrintHelper.GetPrinterDpi(PreviewElement.printer);
                            else
                                dpi = (pq.UserPrintTicket.PageResolution.X == null) ? 203 : pq.UserPrintTicket.PageResolution.X.Value;
                        }
                        catch (Exception)
                        {
                            dpi = 203;
                        }
                    });
                    // Recomputed here with the same rules as in the first pass, because this value
                    // decides what is rendered and queued.
                    var rowCopies = 1;
                    try
                    {
                        if (msg == null)
                        {
                            rowCopies = print_pelem.copy_print_row[tick];
                        }
                        else
                        {
                            rowCopies = msg.tickets.ToArray()[tick].copy;
                        }

                        if (rowCopies <= 0)
                        {
                            // A zero-copy row skips rendering only when a PDF document is open;
                            // without one it continues with N = 0 so the final-row branches below
                            // can still run.
                            if (rowCopies == 0)
                            {
                                // On the last row the two PDF events are set, so the WaitOne calls
                                // in the finally block do not block when the final row is empty.
                                if (tick >= c2 - 1)
                                {
                                    //pdf thread может быть уже завершён, но всё же можно вдруг когда то будет полезно
                                    print_pelem.pdf_manualResetEventThrd.Set();
                                    print_pelem.pdf_manualResetEvent.Set();
                                }
                                //чтобы не было блокировки на пустых данных без принтера для пустых pdf
                                if (print_pelem.document != null)
                                    continue;
                            }
                            else
                            {
                                rowCopies = 1;
                            }
                        }
                    }
                    catch (Exception) { }

                    // Dots per millimetre, since an inch is 25.4 mm: 203 dpi gives about 7.99.
                    double Kp = dpi / 25.4;
                    int N = rowCopies;
                    currentPrintRowCopies = N;
                    if (Directory.Exists(dir) == false)
                    {
                        Directory.CreateDirectory(dir);
                    }
                    MemoryStream imageStream = null;

                    currentPrintStage = "Рендер этикетки в изображение";
                    // Bitmap size is the preview size divided by PreviewElement.K, rounded, then
                    // multiplied by Kp; a value of 50 after division at 203 dpi gives about 399
                    // pixels. The border and the circle option are included only for PDF output
                    // with border_print on.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (print_pelem.document != null && print_pelem.border_print)
                        {
                            brd_boardhid.Visibility = Visibility.Visible;
                            imageStream = WpfUtils.SaveControlImage(mw, bPreviewHid,
                            (int)(Math.Round(print_pelem.PreviewWidth / PreviewElement.K) * Kp),
                            (int)(Math.Round(print_pelem.PreviewHeight / PreviewElement.K) * Kp), print_pelem.circle);
                            brd_boardhid.Visibility = Visibility.Hidden;
                        }
                        else
                        {
                            brd_boardhid.Visibility = Visibility.Hidden;
                            imageStream = WpfUtils.SaveControlImage(mw, bPreviewHid,
                            (int)(Math.Round(print_pelem.PreviewWidth / PreviewElement.K) * Kp),
                            (int)(Math.Round(print_pelem.PreviewHeight / PreviewElement.K) * Kp), false);
                        }
                    });

                    currentPrintStage = "Загрузка изображения печати в память";
                    // The stream is closed right after loading, so LoadImageFromStream has to read
                    // all of its data before returning.
                    BitmapImage bitmapImage = WpfUtils.LoadImageFromStream(imageStream);

                    imageStream.Close();
                    imageStream.Dispose();
                    //если печатаем этикетку без принтера, то отступы учитывать не надо
                    double marginLeft = print_pelem.document == null ? 0 : print_pelem.marginLeft;
                    // The same top margin is used for every cell on the sheet, not only the first
                    // row of cells.
                    double first_margintop_for_img = print_pelem.document == null ? 0 : print_pelem.marginTop;
                    // Manual mode lays out whole sheets from the row's label count (its copies
                    // times copy); server, scanner and Excel modes fill sheets copy by copy.
                    if (pelem.server_mode == false && pelem.scaner_mode == false && print_pelem.IsExcelPrint() == false)
                    {
                        // Counts rows in manual mode; counter is passed by reference to PrintRow.
                        counter++;
                        {
                            // The outer copy multiplies the row's own count here, so rows with 3
                            // copies and copy 2 lay out 6 labels.
                            int row_labels = copy != null ? N * copy.Value : N;
                            //24 / 4 = 6 - целая часть
                            int fullSheets = row_labels / (print_pelem.Ncolumns * print_pelem.Nrows);
                            //24 % 4 = 0 - остаток
                            int remainder = row_labels - (fullSheets * print_pelem.Ncolumns * print_pelem.Nrows);
                            {

                                // One sheet is built with the first cell of each row getting
                                // marginLeft and the other cells marginLeft2. It is then printed
                                // fullSheets times through the copy argument; with no full sheet
                                // (fullSheets 0) none is built.
                                if (fullSheets > 0)
                                {
                                    for (var x = 0; x < (print_pelem.Ncolumns * print_pelem.Nrows); x++)
                                    {
                                        // With 2 columns and 2 rows, cells 0 and 2 get marginLeft
                                        // and cells 1 and 3 get marginLeft2.
                                        if (x == 0)
                                            print_pelem.templates.Add(new MovieData() { Title = fname.Split(".".ToCharArray())[0], ImageData = bitmapImage, UPT = "", marginLeft = marginLeft, marginTop = first_margintop_for_img });
                                        else if (x % print_pelem.Ncolumns == 0)
                                            print_pelem.templates.Add(new MovieData() { Title = fname.Split(".".ToCharArray())[0], ImageData = bitmapImage, UPT = "", marginLeft = marginLeft, marginTop = first_margintop_for_img });
                                        else
                                            print_pelem.templates.Add(new MovieData() { Title = fname.Split(".".ToCharArray())[0], ImageData = bitmapImage, UPT = "", marginLeft = print_pelem.marginLeft2, marginTop = first_margintop_for_img });
                                    }
                                    // The copies argument is fullSheets, and the 1 that follows
                                    // selects the manual print path in PrintRow, unlike the 2 used
                                    // in the other modes.
                                    currentPrintStage = "Печать полного листа этикеток";
                                    // Example: 24 labels on a 2x2 sheet give fullSheets = 6, remainder = 0, so
                                    // one sheet is printed with 6 copies and no partial sheet
                                    // follows.
                                    PrintRow($"{dir}\\temptemplate.prn", pq, fullSheets, ref counter, dpi, tick, tick >= c2 - 1, 1, false, windowsBatch);

                                }
                            }
                            {
                                // v is kept outside the loop so the check below knows whether any
                                // partial cell was added.
                                int v = 0;
                                // The remainder fills a partial sheet of remainder cells, printed once.
                                for (v = 0; v < remainder; v++)
                                {
                                    if (v == 0)
                                        print_pelem.templates.Add(new MovieData() { Title = fname.Split(".".ToCharArray())[0], ImageData = bitmapImage, UPT = "", marginLeft = marginLeft, marginTop = first_margintop_for_img });
                                    else if (v % print_pelem.Ncolumns == 0)
                                        print_pelem.templates.Add(new MovieData() { Title = fname.Split(".".ToCharArray())[0], ImageData = bitmapImage, UPT = "", marginLeft = marginLeft, marginTop = first_margintop_for_img });
                                    else
                                        print_pelem.templates.Add(new MovieData() { Title = fname.Split(".".ToCharArray())[0], ImageData = bitmapImage, UPT = "", marginLeft = print_pelem.marginLeft2, marginTop = first_margintop_for_img });
                                }
                                // A remainder of 0 sends no partial sheet.
                                if (v > 0)
                                {
                                    currentPrintStage = "Печать неполного листа этикеток";
                                    // Example: 10 labels on a 2x2 sheet give 2 full sheets and a
                                    // remainder of 2, so two cells are printed once here.
                                    PrintRow($"{dir}\\temptemplate.prn", pq, 1, ref counter, dpi, tick, tick >= c2 - 1, 1, false, windowsBatch);
                                }
                            }



                        }
                    }
                    else
                    {
                        //иначе в серверном режиме используем старую процедуру печати
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // counter carries over from row to row, so a sheet is filled from
                            // consecutive rows and is sent only when its cells are used up, not at
                            // the end of each row.
                            for (var a = 0; a < N; a++)
                            {
                                if (counter == 0)
                                    print_pelem.templates.Add(new MovieData() { Title = fname.Split(".".ToCharArray())[0], ImageData = bitmapImage, UPT = "", marginLeft = print_pelem.marginLeft, marginTop = first_margintop_for_img });
                                else if (counter % print_pelem.Ncolumns == 0)
                                    print_pelem.templates.Add(new MovieData() { Title = fname.Split(".".ToCharArray())[0], ImageData = bitmapImage, UPT = "", marginLeft = print_pelem.marginLeft, marginTop = first_margintop_for_img });
                                else
                                    print_pelem.templates.Add(new MovieData() { Title = fname.Split(".".ToCharArray())[0], ImageData = bitmapImage, UPT = "", marginLeft = print_pelem.marginLeft2, marginTop = first_margintop_for_img });
                                counter++;
                                // Once the cells on the sheet are used up, the sheet is printed
                                // with the outer copy count.
                                if (counter >= (print_pelem.Ncolumns * print_pelem.Nrows))
                                {
                                    currentPrintStage = "Печать набранного листа этикеток";
                                    PrintRow($"{dir}\\temptemplate.prn", pq, copy, ref counter, dpi, tick, tick >= c2 - 1, 2, false, windowsBatch);
                                }

                            }

                        });
                        //финальная печать если осталось на бумаге

                        if ((counter > 0) && (tick >= c2 - 1))
                        {
                            // Labels left on a partly filled sheet are sent only after the last
                            // row.
                            currentPrintStage = "Печать последнего неполного листа";
                            PrintRow($"{dir}\\temptemplate.prn", pq, copy, ref counter, dpi, tick, tick >= c2 - 1, 2, false, windowsBatch);
                        }

                        //вся строка хидден - не печатаем
                        if ((N == 0) && (tick >= c2 - 1))
                        {
                            // A last row with no copies still calls PrintRow, with the flag after
                            // the mode set to true, so the print path is completed even with
                            // nothing queued.
                            currentPrintStage = "Завершение печати при нулевом количестве";
                            PrintRow($"{dir}\\temptemplate.prn", pq, copy, ref counter, dpi, tick, tick >= c2 - 1, 2, true, windowsBatch);
                        }
                    }
                    currentPrintStage = "Обновление статуса напечатанных кодов";
                    // Direct printing marks a row's codes right away; batch printing defers
                    // marking until submission succeeds, and rows with no labels are never
                    // recorded.
                    if (windowsBatch != null)
                    {
                        if (N > 0)
                            submittedTicks.Add(tick);
                    }
                    else
                    {
                        MarkChzCodesPrinted(tick);
                    }

                    try
                    {
                        // Drops this reference so the bitmap is held only by the queued templates.
                        bitmapImage = null;
                    }
                    catch (Exception exx)
                    {
                        Log.Write(exx);
                    }

                }
                // The batch is sent only if printing was not stopped; a stopped run submits
                // nothing and marks no codes.
                if (windowsBatch != null && ex_print)
                {
                    currentPrintStage = "Передача единого задания Windows";
                    bool submitted = false;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // The callback lets the batch stop once ex_print is cleared during
                        // submission.
                        submitted = windowsBatch.Print(selectedPrinterName, PreviewElement.print_pelem.Name, () => !ex_print);
                    });
                    // A failed submission becomes an exception, so the user sees the diagnostic
                    // dialog with the helper's last error.
                    if (!submitted)
                        throw new InvalidOperationException(Utilites.WindowsDriverPrintHelper.LastError);

                    foreach (var submittedTick in submittedTicks)
                        MarkChzCodesPrinted(submittedTick);

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // The progress display is set to the full total only after the whole batch
                        // has gone out.
                        print_pelem.PrintedLabels = print_pelem.all_labels_print;
                    });
                }
            }
            catch (ThreadAbortException exx)
            {
                // An aborted thread is only logged, with no dialog; the finally block still cleans
                // up.
                Log.Write(exx);
            }
            catch (Exception ex)
            {
                // The row is shown 1-based: a failure at tick 4 reports row 5, and a failure
                // before the row loop reports the row as undefined.
                var diagnosticMessage =
                    $"{Application.Current.Resources["msgb_errprint1"] as string}\r\n\r\n" +
                    $"Детали: {ex.Message}\r\n" +
                    $"Этап: {currentPrintStage}\r\n" +
                    $"Строка: {(currentPrintTick >= 0 ? (currentPrintTick + 1).ToString() : "не определена")}\r\n" +
                    $"Копий в строке: {currentPrintRowCopies}\r\n" +
                    $"Принтер: {selectedPrinterName}";
                // The log also records the requested range and copy value, which the dialog omits.
                Log.Write(
                    $"Print thread error: stage='{currentPrintStage}', tick={currentPrintTick}, rowCopies={currentPrintRowCopies}, range={c1}-{c2}, copy={copy?.ToString() ?? "null"}, printer='{selectedPrinterName}', exception={ex}");
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MessageBox.Show(
                        diagnosticMessage,
                        UiText.Get("print_error_title"),
                        MessageBoxButton.OK, MessageBoxImage.Error
                    );
                });

            }
            finally
            {
                // Cleanup runs after success, failure or abort.
                print_pelem.pdfname = null;
                if (print_pelem.document != null)
                {
                    // Blocks until both PDF events are set, so the document is closed only after
                    // PDF writing has signalled completion.
                    print_pelem.pdf_manualResetEvent.WaitOne();
                    print_pelem.pdf_manualResetEventThrd.WaitOne();


                    try
                    {
                        //для вывода в крадл факта успешной печати
                        print_pelem.PrintedLabels = print_pelem.all_labels_print - 1;
                        // PrintedLabels reaches total minus one before the close and the full
                        // total only after it, so a failed close leaves the count one short.
                        print_pelem.document.Close();
                        try
                        {
                            print_pelem.PrintedLabels = print_pelem.all_labels_print;
                            print_pelem.writer.Close();
                            print_pelem.writer.Dispose();
                            print_pelem.document_lay.Close();
                            print_pelem.document_lay = null;
                            print_pelem.document = null;
                            // The writer, layout and document are released before collecting, so
                            // their memory can be reclaimed.
                            GC.Collect();
                        }
                        catch
                        {
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only an exception from the document close reaches this dialog; errors
                        // from the writer and layout steps are swallowed above.
                        MessageBox.Show($"{Application.Current.Resources["msgb_errsave"] as string}" + ex.ToString());
                    }

                    // The temporary image folder under the public Documents folder is deleted with
                    // its contents after PDF output.
                    var userpath = Environment.GetEnvironmentVariable("PUBLIC");

                    string to_path = Path.Combine(userpath, "Documents");
                    to_path = Path.Combine(to_path, "UnionLabel");
                    if (Directory.Exists(to_path + "\\" + "tempimg"))
                    {
                        Directory.Delete(to_path + "\\tempimg", true);
                    }

                }
                // Cleared so that another print can be started.
                printing = null;

                print_pelem.print_go = false;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The queue is disposed only for manual prints; queues passed in for server or
                    // scanner prints are left open.
                    if (pq != null && msg == null && barcode == null)
                    {
                        try
                        {
                            pq.Dispose();
                        }
                        catch (Exception e)
                        {
                            Log.Write($"Ошибка при освобождении PrintQueue_: {e}");
                        }
                    }
                    // print_go is false by now, so the button is enabled again.
                    BtnPrint.IsEnabled = !print_pelem.print_go;

                    Timer resetTimer = null;
                    // The counters are zeroed one second later, so the finished count stays
                    // visible briefly. The timer disposes itself on its first tick; the field
                    // keeps it from being collected before then.
                    progressResetTimer = resetTimer = new Timer((state) =>
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Zeroes both counters at once, which resets the progress display
                            // until the next print run.
                            print_pelem.PrintedLabels = print_pelem.all_labels_print = 0;
                            try
                            {
                                // Disposing on the first tick stops the 2000 ms repeat from ever
                                // firing.
                                resetTimer.Dispose();
                                resetTimer = null;
                            }
                            catch
                            {
                            }
                        });
                    }, null, 1000, 2000);

                });
                // Collects after the rendered bitmaps and templates from this run are no longer
                // needed here.
                GC.Collect();



            }
        }
    }
}
