using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Security.Principal;
using System.Windows;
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

            // Lines end at \r\n, \n or \r, with \r\n tried first so it counts as one break. Empty
            // lines produce no row.
            foreach (var line in Regex.Split(csv, @"\r\n|\n|\r").ToList().Where(s => !string.IsNullOrEmpty(s)))
            {
                // The separator is split on as plain text and only outside quotes (an even number of
                // quotes follows it), so a quoted field keeps its separators.
                string[] fields = Regex.Split(line, Regex.Escape(separator) + "(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)");
                for (int i = 0; i < fields.Length; i++)
                {
                    // Trim strips every leading and trailing quote, so ""a"" becomes a. Quotes
                    // inside a field stay.
                    fields[i] = fields[i].Trim('"');
                }
                this.Add(fields);
            }
        }

    }
}
