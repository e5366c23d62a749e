/*
 * Sends raw label bytes to a Windows printer through the spooler, using RawPrinterHelper's
 * OpenPrinter, StartDocPrinter, WritePrinter, EndDocPrinter and ClosePrinter. The five-parameter
 * PrintAsync collects labels in one static list shared by all callers until a call with last_tick
 * set, then sends the whole list as a single spooler job. The three-parameter overload sends one
 * buffer as its own job, and a semaphore lets only one of these jobs reach the spooler at a time.
 * PrintHugeBatch splits a long list into several jobs, and failures are logged and reported as
 * false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace GalneNo.Utilites
{
    public static class PrinterHelper
    {
        /// <summary>
        /// The lock guards the shared label list only for short sections that do not await; the
        /// semaphore can be awaited and serializes the spooler work of both PrintAsync overloads.
        /// </summary>
        private static readonly object _printLock = new();
        private static readonly SemaphoreSlim _printSemaphore = new(1, 1);
        /// <summary>
        /// Labels buffered by every caller end up in the same batch, and the list is replaced
        /// rather than cleared when a batch is taken.
        /// </summary>
        private static List<byte[]> labels = new List<byte[]>();

        public static async Task<bool> PrintAsync(byte[] data, PrintQueue pq, int copies = 1,
            bool last_tick = true, bool end_print_only = false)
        {
            List<byte[]> batch;
            lock (_printLock)
            {
                Log.Write($"PrinterHelper.PrintAsync buffered start: printer='{pq?.FullName ?? pq?.Name ?? "null"}', " +
                    $"incomingBytes={data?.Length ?? 0}, copies={copies}, last_tick={last_tick}, " +
                    $"end_print_only={end_print_only}, bufferedBefore={labels.Count}");
                // With end_print_only set the incoming data is not buffered, so a call with
                // end_print_only and last_tick both true only flushes what earlier calls
                // collected.
                if (!end_print_only)
                    labels.Add(data);
                if (!last_tick)
                {
                    Log.Write($"PrinterHelper.PrintAsync buffered label saved: bufferedNow={labels.Count}, waiting for last_tick");
                    return true;
                }
                // Swapping in a fresh list under the lock lets new labels buffer while this batch
                // prints outside the lock.
                batch = labels;
                labels = new List<byte[]>();
            }

            // An empty flush succeeds without opening the printer.
            if (batch.Count == 0)
                return true;

            await _printSemaphore.WaitAsync();
            try
            {
                bool success = true;
                string printer = pq.FullName;
                int labelCount = batch.Count;
                int totalBytes = batch.Sum(label => label?.Length ?? 0);
                Log.Write($"PrinterHelper.PrintAsync sending batch: printer='{printer}', labels={labelCount}, " +
                    $"totalBytes={totalBytes}, copies={copies}");
                // The job runs on a pool thread because PrintLabelsAsSingleJob blocks on spooler
                // calls and sleeps between labels; it also empties the batch list when done.
                if (!await Task.Run(() => PrintLabelsAsSingleJob(printer, batch, $"Label_{DateTime.Now.Ticks}")))
                {
                    Log.Write($"Ошибка печати 1: PrintLabelsAsSingleJob returned false, printer='{printer}', " +
                        $"labels={labelCount}, totalBytes={totalBytes}");
                    success = false;
                }
                return success;
            }
            finally
            {
                _printSemaphore.Release();
            }
        }

        public static async Task<bool> PrintAsync(byte[] data, PrintQueue pq, int copies = 1)
        {
            Log.Write($"PrinterHelper.PrintAsync single start: printer='{pq?.FullName ?? pq?.Name ?? "null"}', " +
                $"bytes={data?.Length ?? 0}, copies={copies}");
            await _printSemaphore.WaitAsync();
            try
            {
                bool success = true;

                // This overload addresses the queue by Name, while the buffered overload uses
                // FullName.
                if (!await Task.Run(() => SendBytesToPrinterSafe(pq.Name, data, $"Label_{DateTime.Now.Ticks}")))
                {
                    Log.Write($"Ошибка печати 1: SendBytesToPrinterSafe returned false, printer='{pq?.Name}', " +
                        $"bytes={data?.Length ?? 0}");
                    success = false;
                }

                return success;
            }
            finally
            {
                _printSemaphore.Release();
            }
        }

        /// <summary>
        /// Sends one buffer as one RAW job. It opens the printer with up to three attempts 100 ms
        /// apart, starts a document, writes the whole buffer in a single WritePrinter call, ends
        /// the document, pauses 50 ms and closes the handle. Any failure, including an exception,
        /// is logged and returns false.
        /// </summary>
        private static bool SendBytesToPrinterSafe(string printerName, byte[] data, string documentName)
        {
            IntPtr hPrinter = IntPtr.Zero;

            try
            {
                Log.Write($"RAW spooler single job start: printer='{printerName}', document='{documentName}', bytes={(data != null ? data.Length : 0)}");
                int openAttempts = 0;
                while (openAttempts < 3)
                {
                    // Normalize applies Unicode normalization form C to the printer name before it
                    // is passed to OpenPrinter.
                    if (RawPrinterHelper.OpenPrinter(printerName.Normalize(), out hPrinter, IntPtr.Zero))
                        break;

                    openAttempts++;
                    if (openAttempts >= 3)
                    {
                        int error = Marshal.GetLastWin32Error();
                        Log.Write($"Не удалось открыть принтер после {openAttempts} попыток. {FormatWin32Error(error)}");
                        return false;
                    }

                    Log.Write($"OpenPrinter attempt {openAttempts} failed for '{printerName}', retrying...");
                    Thread.Sleep(100);
                }

                var di = new RawPrinterHelper.DOCINFOA
                {
                    pDocName = documentName,
                    pDataType = "RAW"
                };

                // Level 1 selects the DOCINFOA structure, and the RAW data type hands the bytes to
                // the printer as they are, without driver rendering.
                if (!RawPrinterHelper.StartDocPrinter(hPrinter, 1, di))
                {
                    int error = Marshal.GetLastWin32Error();
                    Log.Write($"Не удалось начать документ '{documentName}' на '{printerName}'. {FormatWin32Error(error)}");
                    return false;
                }

                bool pageStarted = true;
                IntPtr pBytes = Marshal.AllocCoTaskMem(data.Length);
                try
                {
                    Marshal.Copy(data, 0, pBytes, data.Length);

                    if (!RawPrinterHelper.WritePrinter(hPrinter, pBytes, data.Length, out int written))
                    {
                        int error = Marshal.GetLastWin32Error();
                        Log.Write($"Ошибка записи на принтер '{printerName}', document='{documentName}', requestedBytes={data.Length}. {FormatWin32Error(error)}");
                        return false;
                    }

                    // A short write is only logged as a warning, and the method still reports
                    // success.
                    if (written != data.Length)
                        Log.Write($"Предупреждение: записано {written} из {data.Length} байт");

                    Log.Write($"Отправлено {written} байт на {printerName}");
                    return true;
                }
                finally
                {
                    Marshal.FreeCoTaskMem(pBytes);
                    // This finally runs before either return above, so a started document is ended
                    // even after a failed write; the outer finally then closes the handle.
                    if (pageStarted && !RawPrinterHelper.EndDocPrinter(hPrinter))
                    {
                        int error = Marshal.GetLastWin32Error();
                        Log.Write($"Ошибка при завершении документа '{documentName}' на '{printerName}': {FormatWin32Error(error)}");
                    }
                    // Даем время драйверу обработать данные
                    Thread.Sleep(50);
                }
            }
            catch (Exception ex)
            {
                Log.Write($"Исключение при печати: {ex}");
                return false;
            }
            finally
            {
                if (hPrinter != IntPtr.Zero)
                    RawPrinterHelper.ClosePrinter(hPrinter);
            }
        }

        // Метод для печати очень большого количества этикеток
        public static async Task PrintHugeBatch(string printerName, List<byte[]> allLabels, int batchSize = 200)
        {
            // Rounding up keeps a partial last batch: 450 labels with a batch size of 200 give 3
            // batches of 200, 200 and 50.
            int totalBatches = (int)Math.Ceiling((double)allLabels.Count / batchSize);
            int batch = 0;
            while (batch < totalBatches)
            {
                // ToList makes a new list for each batch, so PrintLabelsAsSingleJob clearing its
                // list leaves allLabels intact.
                var batchLabels = allLabels.Skip(batch * batchSize).Take(batchSize).ToList();

                // Отправляем батч как отдельное задание
                if (!await Task.Run(() => PrintLabelsAsSingleJob(printerName, batchLabels, $"Batch_{batch + 1}")))
                {
                    // A failed batch is only logged, and the remaining batches are still sent.
                    Log.Write($"Ошибка в батче {batch + 1}");
                }

                // Пауза между батчами
                await Task.Delay(2000);
                // Every batch, the last one included, has already waited 2 seconds here before the
                // counter advances.
                batch++;
            }
        }

        // Улучшенная версия, которая гарантированно отправляет все в одном задании
        public static bool PrintLabelsAsSingleJob(string printerName, List<byte[]> labelDataList,
            string jobName, Action<int> progressCallback = null)
        {
            // Sends every label in the list inside one RAW spooler document: one OpenPrinter, one
            // StartDocPrinter, one WritePrinter per label, then one EndDocPrinter and
            // ClosePrinter. progressCallback receives the number of labels sent so far. The list
            // passed in is cleared on the way out after success or failure, so the caller loses
            // its contents either way.
            IntPtr hPrinter = IntPtr.Zero;

            try
            {
                int labelCount = labelDataList?.Count ?? 0;
                int totalLabelBytes = labelDataList != null ? labelDataList.Sum(label => label?.Length ?? 0) : 0;
                Log.Write($"RAW spooler batch start: printer='{printerName}', job='{jobName}', labels={labelCount}, totalBytes={totalLabelBytes}");

                // 1. Открываем принтер
                if (!RawPrinterHelper.OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
                {
                    int error = Marshal.GetLastWin32Error();
                    Log.Write($"Не удалось открыть принтер '{printerName}' для batch job '{jobName}'. {FormatWin32Error(error)}");
                    return false;
                }

                // 2. Начинаем документ ОДИН раз для ВСЕХ этикеток
                var di = new RawPrinterHelper.DOCINFOA
                {
                    pDocName = jobName,
                    pDataType = "RAW"
                };

                if (!RawPrinterHelper.StartDocPrinter(hPrinter, 1, di))
                {
                    int error = Marshal.GetLastWin32Error();
                    Log.Write($"Не удалось начать документ '{jobName}' на '{printerName}'. {FormatWin32Error(error)}");
                    return false;
                }

                Log.Write($"Начата печать задания {jobName} из {labelDataList.Count} этикеток, totalBytes={totalLabelBytes}");

                // 3. Отправляем ВСЕ этикетки подряд в одном задании
                try
                {
                    // A failed write returns false at once, and the finally below still ends the
                    // document.
                    for (int i = 0; i < labelDataList.Count; i++)
                    {
                        byte[] labelData = labelDataList[i];

                        // Отправляем этикетку в принтер
                        IntPtr pLabelBytes = Marshal.AllocCoTaskMem(labelData.Length);
                        try
                        {
                            // Each label is copied into its own unmanaged buffer, which is freed
                            // after its write whether or not the write succeeded.
                            Marshal.Copy(labelData, 0, pLabelBytes, labelData.Length);

                            if (!RawPrinterHelper.WritePrinter(hPrinter, pLabelBytes, labelData.Length, out int written))
                            {
                                int error = Marshal.GetLastWin32Error();
                                Log.Write($"Ошибка записи этикетки {i + 1}/{labelDataList.Count}, requestedBytes={labelData.Length}. {FormatWin32Error(error)}");
                                return false;
                            }

                            // A short write is only a warning. The log line after it fires for
                            // labels 1 to 5, every 50th label and the last one, so with 120 labels
                            // it logs 1 to 5, 50, 100 and 120.
                            if (written != labelData.Length)
                                Log.Write($"Предупреждение: этикетка {i + 1}/{labelDataList.Count}, записано {written} из {labelData.Length} байт");

                            // Логируем первые 5, последнюю и каждую 50-ю этикетку для контроля
                            if (i < 5 || i == labelDataList.Count - 1 || (i + 1) % 50 == 0)
                                Log.Write($"Этикетка {i + 1}/{labelDataList.Count}: отправлено {written} байт");

                            // Обновляем прогресс (если нужно)
                            progressCallback?.Invoke(i + 1);

                            // Небольшая пауза между этикетками
                            // Позволяет принтеру "переварить" данные
                            if (i < labelDataList.Count - 1)
                            {
                                // The pause is skipped after the last label, so 200 labels add 199
                                // pauses, about 19.9 seconds.
                                Thread.Sleep(100);
                            }
                        }
                        finally
                        {
                            Marshal.FreeCoTaskMem(pLabelBytes);
                        }
                    }

                    Log.Write($"Все {labelDataList.Count} этикеток отправлены в одном задании");
                    return true;
                }
                finally
                {
                    // 4. Завершаем документ ОДИН раз
                    if (!RawPrinterHelper.EndDocPrinter(hPrinter))
                    {
                        int error = Marshal.GetLastWin32Error();
                        Log.Write($"Ошибка при завершении документа '{jobName}' на '{printerName}': {FormatWin32Error(error)}");
                    }

                    // Даем время драйверу обработать данные
                    labelDataList.Clear();
                    // After the document ends, the list is cleared and the thread waits 100 ms
                    // before the handle is closed.
                    Thread.Sleep(100);
                }
            }
            catch (Exception ex)
            {
                Log.Write($"Исключение при печати: {ex}");
                return false;
            }
            finally
            { 
                // Clearing here as well covers the early returns before the document starts, such
                // as a failed OpenPrinter.
                labelDataList.Clear();
                if (hPrinter != IntPtr.Zero)
                    RawPrinterHelper.ClosePrinter(hPrinter);
            }
        }

        /// <summary>
        /// Turns a Win32 error code into text with the system message from Win32Exception, falling
        /// back to the bare number if building the message throws.
        /// </summary>
        private static string FormatWin32Error(int error)
        {
            try
            {
                return $"Win32Error={error} ({new System.ComponentModel.Win32Exception(error).Message})";
            }
            catch
            {
                return $"Win32Error={error}";
            }
        }
    }
}
