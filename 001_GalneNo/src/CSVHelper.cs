using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;


namespace GalneNo
{
    /// <summary>
    /// Базовый класс для преобразования CSV в структурированные данные
    /// </summary>
    public class CSVHelper : List<string[]>
    {
        protected string csv = string.Empty;
        protected string separator = ",";     //separator

        public CSVHelper(string csv, string separator = ";")
        {
            this.csv = csv;
            this.separator = separator;

            foreach (var line in Regex.Split(csv, @"\r\n|\n|\r").ToList().Where(s => !string.IsNullOrEmpty(s)))
            {
                string[] arr = Regex.Split(line, separator);
                for (int i = 0; i < arr.Length; i++)
                {
                    var t = arr[i].Trim('"');
                    arr[i] = t;
                }
                this.Add(arr);
            }
        }

    }
}
