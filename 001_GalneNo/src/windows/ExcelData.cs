/*
 * Loads a label's data table from a file or takes a table built elsewhere, and serves its columns
 * as string lists for element bindings. Workbooks go through ClosedXML and every other extension
 * through ChzCodeStore.ParseCsvLine. Both readers type every column as string, take names from the
 * first row and mark the loaded rows as unchanged. After a file load, rows whose full code matches
 * a stored marking code show that code's print status.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;
using GalneNo.Utilites;

namespace GalneNo.windows
{
    /// <summary>
    /// Data table a label prints from: the first sheet of a spreadsheet (.xlsx), a ';'-separated
    /// text file (.csv, .txt, also the marking-code files), or a table made in the program. The
    /// first row gives the column names.
    /// </summary>
    public class ExcelData
    {
        /// <summary>
        /// Header names matched exactly: copies per row, print status, and the full marking code.
        /// </summary>
        public const string CopiesColumn = "Копий печати";
        public const string StatusColumn = "Статус печати";
        public const string CodeColumn = "Полный КМ";

        public DataTable Table { get; private set; } = new DataTable();
        public string Source { get; private set; }

        /// <summary>Loads the file at source; null gives an empty table.</summary>
        public ExcelData(string source)
        {
            if (!string.IsNullOrEmpty(source))
                LoadFromFile(source);
        }

        public void LoadFromFile(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // The extension alone picks the reader. Table and Source change only after reading
            // succeeds, so a failing file keeps the previous data and the exception reaches the
            // caller.
            Table = ext is ".xlsx" or ".xlsm" ? ReadWorkbook(path) : ReadDelimited(path);
            Source = path;
            RefreshChzPrintStatuses();
        }

        public void LoadFromDataTable(DataTable table, string source)
        {
            // A null table becomes an empty one, and statuses are not refreshed here.
            Table = table ?? new DataTable();
            Source = source;
        }

        private static DataTable ReadWorkbook(string path)
        {
            var dt = new DataTable();
            using var wb = new XLWorkbook(path);
            var ws = wb.Worksheets.First();
            var used = ws.RangeUsed();
            if (used == null) return dt;
            var rows = used.Rows().ToList();
            // Headers come from the first row of the used range, which need not be sheet row 1;
            // cells are read relative to that range, as formatted text.
            foreach (var cell in rows[0].Cells())
                dt.Columns.Add(UniqueName(dt, cell.GetString()), typeof(string));
            foreach (var row in rows.Skip(1))
            {
                var r = dt.NewRow();
                for (int c = 0; c < dt.Columns.Count; c++)
                    r[c] = row.Cell(c + 1).GetFormattedString();
                dt.Rows.Add(r);
            }
            dt.AcceptChanges();
            return dt;
        }

        private static DataTable ReadDelimited(string path)
        {
            var dt = new DataTable();
            // Read as UTF-8, dropping only zero-length lines. Fields past the header count are
            // ignored, and missing ones stay DBNull, which ColumnValues reads as an empty string.
            var lines = File.ReadAllLines(path, Encoding.UTF8).Where(l => l.Length > 0).ToList();
            if (lines.Count == 0) return dt;
            foreach (var name in ChzCodeStore.ParseCsvLine(lines[0]))
                dt.Columns.Add(UniqueName(dt, name), typeof(string));
            foreach (var line in lines.Skip(1))
            {
                var parts = ChzCodeStore.ParseCsvLine(line);
                var r = dt.NewRow();
                for (int c = 0; c < dt.Columns.Count && c < parts.Length; c++)
                    r[c] = parts[c];
                dt.Rows.Add(r);
            }
            dt.AcceptChanges();
            return dt;
        }

        private static string UniqueName(DataTable dt, string name)
        {
            // Blank headers get Column plus the next position, repeats get a number: headers Code,
            // Code and blank become Code, Code 2 and Column3.
            name = string.IsNullOrWhiteSpace(name) ? "Column" + (dt.Columns.Count + 1) : name.Trim();
            string unique = name;
            for (int i = 2; dt.Columns.Contains(unique); i++) unique = name + " " + i;
            return unique;
        }

        public List<string> Columns => Table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();

        /// <summary>
        /// An unknown column gives an empty list rather than an exception.
        /// </summary>
        public List<string> ColumnValues(string column) =>
            Table.Columns.Contains(column) ? Table.Rows.Cast<DataRow>().Select(r => r[column]?.ToString() ?? "").ToList() : new List<string>();

        /// <summary>Copies per row from the copies column; null when the table has none. Unreadable counts print once.</summary>
        public List<int> GetCopies()
        {
            if (!Table.Columns.Contains(CopiesColumn)) return null;
            // Text that is not an integer, blank included, counts as 1; 0 and negative numbers
            // pass through as parsed.
            return ColumnValues(CopiesColumn).Select(v => int.TryParse(v, out int n) ? n : 1).ToList();
        }

        /// <summary>Shows the stored print status of each marking code in the status column.</summary>
        public void RefreshChzPrintStatuses()
        {
            if (!Table.Columns.Contains(StatusColumn) || !Table.Columns.Contains(CodeColumn)) return;
            var status = new Dictionary<string, string>();
            // A code stored more than once keeps its last status; rows whose code is not stored
            // keep their text.
            foreach (var code in ChzCodeStore.Load())
                status[code.Code] = code.Status;
            foreach (DataRow row in Table.Rows)
                if (status.TryGetValue(row[CodeColumn]?.ToString() ?? "", out var s))
                    row[StatusColumn] = ChzCodeStore.GetDisplayStatus(s);
            Table.AcceptChanges();
        }
    }
}
