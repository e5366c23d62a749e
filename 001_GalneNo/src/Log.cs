/*
 * Appends timestamped lines to a per-day log file in a "Log" subfolder under the configured base
 * path, creating the folder first if needed. One overload writes an exception's method, message
 * and source, and the other writes free text. Both share one lock so appends from different
 * threads of this process are serialized. Any failure, such as an I/O error, is swallowed so
 * logging never throws back to the caller.
 */
using System;
using System.IO;
using System.Text;
namespace GalneNo
{
   public static class Log
   {
      #region СВОЙСТВА, ПОЛЯ
      /// <summary>
      /// Lock object shared by both Write overloads, so two threads never append to the file at the
      /// same moment.
      /// </summary>
      static object sync = new object();
      /// <summary>
      /// Base folder for the logs. With an empty string, Path.Combine yields just "Log", which
      /// resolves against the current working directory.
      /// </summary>
      public static string path = "";
      #endregion
      #region МЕТОДЫ

      public static void Write(Exception ex)
      {
         // Every error inside, including folder creation or the write itself, ends in the empty
         // catch, so the caller never sees an exception.
         try
         {
            string logPath = Path.Combine(path, "Log"); 
            if (!Directory.Exists(logPath))
            {   
               Directory.CreateDirectory(logPath);  
            }   

            // The name joins the app domain's friendly name with today's date, so a new file
            // starts each day and earlier days are never appended to.
            string fileName = Path.Combine(logPath, string.Format("{0}_{1:dd.MM.yyy}.log", AppDomain.CurrentDomain.FriendlyName, DateTime.Now));
            string text = "";
            if (ex.Source !=null )
            {
               text = string.Format("[{0:dd.MM.yyy HH:mm:ss.fff}] [{1}.{2}()] {3}  [Source:{4}]\r\n", DateTime.Now, ex.TargetSite.DeclaringType, ex.TargetSite.Name, ex.Message, ex.Source);
            }
            else
            {
               // With no Source, the same layout is kept but the Source slot is left blank.
               text = string.Format("[{0:dd.MM.yyy HH:mm:ss.fff}] [{1}.{2}()] {3}  [Source:{4}]\r\n", DateTime.Now, ex.TargetSite.DeclaringType, ex.TargetSite.Name, ex.Message, "");
            }
            lock (sync)
            {
               File.AppendAllText(fileName, text, Encoding.GetEncoding("Windows-1251"));
            }
         }
         catch
         {
         }
      }

      public static void Write(string message)
      {
         try
         {
            string logPath = Path.Combine(path, "Log");
            if (!Directory.Exists(logPath))
            {
               Directory.CreateDirectory(logPath);
            }

            string fileName = Path.Combine(logPath, string.Format("{0}_{1:dd.MM.yyy}.log", AppDomain.CurrentDomain.FriendlyName, DateTime.Now));
            string text =  string.Format("[{0:dd.MM.yyy HH:mm:ss.fff}]  {1}\r\n", DateTime.Now,  message);
            lock (sync)
            {
               File.AppendAllText(fileName, text, Encoding.GetEncoding("Windows-1251"));
            }
         }
         catch
         {
         }
      }



      #endregion

   }
}
