namespace GalneNo
{
   using System;
   using System.IO;
   using System.Linq;
   /// <summary>
   /// класс для сохранения и проверки версий программы
   /// </summary>
   public static class LogService
   {
      static object sync = new object();
      /// <summary>
      /// Relative file name, resolved against the current working directory.
      /// </summary>
      public static string path = "logver";


      public static void Write(string codever,string ver)
      {
         try
         {
            // Append mode creates the file if it is absent and otherwise adds to its end.
            using (StreamWriter sw = new StreamWriter(path, true))
            {
               
               sw.Write(string.Format("{0:dd.MM.yyy}", DateTime.Now)+" "+ codever+" "+ver+"\r\n");
                  sw.Close();
            }
         }
         catch (Exception ex)
         {
            Log.Write(ex);
         }
      }

      public static bool IsVerCheckFirst(string codeverORver)
      {
         bool IsVerFirst = false;
         try
         {
            if (!File.Exists(path))
            {
               return true;
            }
            string[] lines = File.ReadAllLines(path);
            foreach (string line in lines)
            {
               if (line.Contains(codeverORver))
               {
                  return IsVerFirst; 
               }
            }
            IsVerFirst = true;
            return IsVerFirst;
         }
         catch (Exception ex)
         {
            Log.Write(ex);
            // When the read fails, the method returns false, the same answer as "already
            // recorded".
            return IsVerFirst;
         }
      }
      public static bool IsVerFirst_12_2_2(string ver)
      {
         bool IsVerFirst = false;
         try
         {
            if (ver.Equals("12.2.2.0"))
            {
               IsVerFirst = IsVerCheckFirst( ver);
               return IsVerFirst;
            }
            else
            {
               return false;
            }
         }
         catch (Exception ex)
         {
            Log.Write(ex);
            return IsVerFirst;
         }
      }
   }
}
