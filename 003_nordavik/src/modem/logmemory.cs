/*
 * Reads a log memory from the device block by block on a background thread and passes each block
 * to the callback together with the log window and button it was given. Each block is requested
 * with an EXTRACT_DATA_LOG command. The reply text arrives through data_input, which appends to
 * the static last_data that the reading loop polls. Reading ends when a block repeats, when a
 * single-space marker arrives, or when no data arrives within 20 s; the callback then gets an
 * empty string with the end flag set.
 */
using nordavik.ANT_Protocol;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using static nordavik.Frm_Main;

namespace nordavik.modem
{
    class logmemory
    {
        /// <summary>
        /// How long the loop waits for the reply to one block request.
        /// </summary>
        const int timeout_msec = 20000;
        const int blocksize = 255;

        public enum options
        {
            measurements_without_header = 0,
            measurements_with_header = 1,
            events = 2,
        }

        static CallbackLoggerInterface callback = null;
        static string last_data = "";
        static uint index = 1;
        static string memory_option = "00";
        static RichTextBox logwindow = null;
        static Button sender = null;

        public void get_logging(CallbackLoggerInterface callback_, options memory_, RichTextBox logwindow_, Button sender_)
        {
            callback = callback_;
            logwindow = logwindow_;
            sender = sender_;
            // Sent as two hex digits, so events gives "02".
            memory_option = ((int)memory_).ToString("X2");

            if (memory_ == options.events)
            {
                index = 0xFFFFFFFF;
            }
            else if (memory_ == options.measurements_with_header)
            {
                index = 1;
            }
            else if (memory_ == options.measurements_without_header)
            {
                index = 1;
            }

            index = 1;

            Thread thread_ = new Thread(new ThreadStart(get_memory_thread));
            thread_.IsBackground = true;
            thread_.Start();
        }

        void get_memory_thread()
        {
            string prev_string = "";
            bool EOF = false;

            // With index at 1 or below, each block moves the index forward by 100; a larger index
            // would move it back by 100.
            int increment = -100;
            if (index <= 1)
            {
                increment = (0 + 100);
            }

            while (EOF == false)
            {
                try
                {
                    int repeats = 0;

                    // The index is sent big-endian as four hex bytes, followed by the block size
                    // 100 (0x64) and the option. Index 101 gives "00,00,00,65,64,00" for option
                    // 00.
                    string index_byte_3 = (index.ToString("X8")).Substring(0, 2);
                    string index_byte_2 = (index.ToString("X8")).Substring(2, 2);
                    string index_byte_1 = (index.ToString("X8")).Substring(4, 2);
                    string index_byte_0 = (index.ToString("X8")).Substring(6, 2);
                    string size = (100).ToString("X2");

                    string extract_cmd = index_byte_3 + "," + index_byte_2 + "," + index_byte_1 + "," + index_byte_0 + "," + size + "," + memory_option;

                    // Cleared before each request, so only data for this block is counted.
                    last_data = "";

                    int previous_data_len = 0;

                    new ble_transceiver().add_command(new T400().execute_command(T400.actions.EXTRACT_DATA_LOG, new List<byte[]>() { Encoding.ASCII.GetBytes(extract_cmd) }));

                    Stopwatch Timeout = Stopwatch.StartNew();
                    while (Timeout.ElapsedMilliseconds < timeout_msec)
                    {
                        // Reacts only when some data has arrived and it has not shrunk. An exact
                        // "OK" never reaches last_data, because data_input drops it.
                        if (last_data != "OK" && last_data.Length >= previous_data_len && last_data.Length > 0)
                        {
                            previous_data_len = last_data.Length;

                            if (last_data.Length >= 7)
                            {
                                if (repeats++ < 1)
                                {
                                    // On the first pass with at least 7 characters, characters 2
                                    // to 6 are compared with the previous block. A match means the
                                    // device sent the same block again, and reading ends.
                                    if (prev_string == last_data.Substring(2, 5))
                                    {
                                        EOF = true;
                                        callback(string.Empty, logwindow, sender, EOF);
                                        return;
                                    }
                                    prev_string = last_data.Substring(2, 5);
                                    Thread.Sleep(250);
                                    continue;
                                }
                            }
                            // Takes the block on the second pass that sees data, 250 ms later, or
                            // at once on a single-space marker. Only here does the index advance,
                            // so a block that times out or throws is requested again at the same
                            // index.
                            if (repeats++ > 1 || last_data.Length == 1)
                            {
                                index = (uint)unchecked((long)index + increment);
                                // Option 01 is used only for the first block; later blocks are
                                // requested with 00.
                                if (memory_option == "01") memory_option = "00";
                                break;
                            }
                        }
                        Thread.Sleep(250);
                    }

                    // Nothing at all or only the single-space marker ends the reading.
                    if (last_data.Length <= 1)
                    {
                        EOF = true;
                        callback(string.Empty, logwindow, sender, EOF);
                        return;
                    }
                    // Removes each "\r  \r\n" sequence before the block is handed on.
                    callback(last_data.Replace("\r  \r\n", ""), logwindow, sender, false);
                }
                catch (Exception ex) { new app_logger("application", true).exception("logmemory.cs", ex); }
            }

            callback(string.Empty, logwindow, sender, EOF);
        }

        public void data_input(string data)
        {
            // An exact "OK" chunk is dropped. An empty chunk is stored as a single space, which
            // the reading loop treats as the end marker.
            if (data != "OK")
            {
                last_data += data.Length == 0 ? " " : data;
                if (last_data.Length > 25000)
                {
                    last_data = last_data.Substring(last_data.Length - timeout_msec, timeout_msec);
                }
            }
        }
    }
}
