/*
 * Writes timestamped, tagged messages to the console and to a named .log file under the local
 * application data folder. The constructor fixes the file path once. Each log call adds the time,
 * echoes to the console, trims the file if it has grown too large, then appends the line. The tag
 * helpers and exception all route through log.
 */
using nordavik.general;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace nordavik
{
    internal class app_logger
    {
        /// <summary>
        /// Byte limit (25 MiB) checked against the file's length before each write.
        /// </summary>
        private const long max_file_size = 26214400;

        private enum LOG_LEVELS
        {
            NONE = 0,
            FATAL = 1,
            ERROR = 2,
            WARNING = 3,
            INFO = 4,
            DEBUG = 5,
            TRACE = 6,
        }
        private const LOG_LEVELS LOG_LEVEL = LOG_LEVELS.DEBUG;
        private string location = "userlog";
        private bool add_date_time = true;

        public app_logger(string logfile_name_, bool add_date_time_ = true)
        {
            new general.helper().LocalApplicationData_directory_exist(@"Royal_Quametec\DorviVia\app_log", true);

            // For example, the name "sync" gives the path <local
            // data>\Royal_Quametec\DorviVia\app_log\sync.log.
            location = new general.helper().get_local_data_location() + @"\Royal_Quametec\DorviVia\app_log\" + logfile_name_ + ".log";
            add_date_time = add_date_time_;
        }

        public void log(string message, bool log_to_file = true)
        {
            try
            {
                if (add_date_time)
                {
                    message = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + message;
                }
                Console.WriteLine(message);

                if (!log_to_file)
                {
                    return;
                }

                if (File.Exists(location))
                {
                    FileInfo f = new FileInfo(location);
                    if (f.Length > max_file_size)
                    {
                        var lines = System.IO.File.ReadAllLines(location);
                        // Drops the oldest 1000 lines and rewrites the rest; a file with 1000
                        // lines or fewer ends up empty.
                        File.WriteAllLines(location, lines.Skip(1000).ToArray());
                    }
                }

                // The writer is disposed after every message, so the file is closed between calls.
                using (System.IO.StreamWriter file = (System.IO.File.Exists(location) ? System.IO.File.AppendText(location) : System.IO.File.CreateText(location)))
                {
                    file.WriteLine(message);
                }
            }
            catch (Exception e)
            {
                // File errors are only reported on the console and never rethrown to the caller.
                if (add_date_time)
                {
                    Console.Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff "));
                }
                Console.WriteLine("EXCEPT: " + e.Message);
            }
        }

        /// <summary>
        /// Trace messages reach the console only, never the file.
        /// </summary>
        public void trace(string message) { log("TRACE:  " + message, false); }

        public void debug(string message) { log("DEBUG:  " + message); }
        public void info(string message) { log("INFO:  " + message); }
        public void warning(string message) { log("WARN:   " + message); }
        public void error(string message) { log("ERROR:  " + message); }
        public void fatal(string message) { log("FATAL:  " + message); }

        public void exception(string filename, Exception exception)
        {
            string message = exception.Message;
            if (exception.InnerException != null)
            {
                // The inner message is appended with no separator.
                message += exception.InnerException.Message;
            }
            // Frame 0 is where the exception was thrown; the line number is 0 without a frame or
            // debug symbols.
            StackFrame frame = new StackTrace(exception, true).GetFrame(0);
            string LineNumber = (frame != null ? frame.GetFileLineNumber() : 0).ToString();
            log("EXCEPT: File: " + filename + " (Line: " + LineNumber + ") " + message);
        }
    }
}
