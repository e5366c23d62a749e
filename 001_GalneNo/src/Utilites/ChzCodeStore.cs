/*
 * Keeps a CSV store of marking codes under a shared public folder and tracks each code's print
 * status. AppendLoadedCodes adds codes that are not yet in the store, and GetBatches groups stored
 * codes into batches by order, GTIN and load date. ExportSelectedForDataSource and
 * BuildDataTableForBatches take the still-loaded codes of the chosen batches for printing, while
 * MarkPrinted and the reset methods move codes between statuses. Every operation re-reads the
 * whole file through Load, and each status change rewrites it in full, so no state is cached
 * between calls.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace GalneNo.Utilites;

public static class ChzCodeStore
{
    public const string StatusLoaded = "Загружен";
    public const string StatusSentToPrint = "Отправлен на печать";
    public const string StatusPrinted = "Напечатан";
    public const string StatusPrintError = "Ошибка печати";
    /// <summary>
    /// The path is the PUBLIC environment variable, or the common documents folder if that is
    /// unset, followed by Documents\UnionLabel; it is fixed once when the class is first used.
    /// </summary>
    private static readonly string BaseDir = Path.Combine(
        Environment.GetEnvironmentVariable("PUBLIC") ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments),
        "Documents",
        "UnionLabel");

    public static string StorePath => Path.Combine(BaseDir, "chz_codes.csv");

    public static string SelectedPath => Path.Combine(BaseDir, "chz_selected_codes.csv");

    /// <summary>
    /// Skips the header line and every line with fewer than eight fields. A blank status field
    /// becomes StatusLoaded, and an empty PrintedAt field becomes null.
    /// </summary>
    public static IReadOnlyList<ChzStoredCode> Load()
    {
        var rows = new List<ChzStoredCode>();
        if (!File.Exists(StorePath))
            return rows;

        foreach (var line in File.ReadAllLines(StorePath, Encoding.UTF8).Skip(1))
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;

            var parts = ParseCsvLine(line);
            if (parts.Length < 8)
                continue;

            rows.Add(new ChzStoredCode
            {
                OrderId = parts[0],
                Gtin = parts[1],
                Code = parts[2],
                ProductGroup = parts[3],
                LoadedAt = ParseDate(parts[4]),
                Status = string.IsNullOrWhiteSpace(parts[5]) ? StatusLoaded : parts[5],
                PrintedAt = ParseNullableDate(parts[6]),
                TemplateName = parts[7]
            });
        }

        return rows;
    }

    /// <summary>
    /// Returns how many codes were appended. A code is skipped if it is blank or already present,
    /// compared ordinally against the whole store and against earlier codes in the same call. When
    /// nothing is new, the file is not touched.
    /// </summary>
    public static int AppendLoadedCodes(string orderId, string gtin, string productGroup, IEnumerable<string> codes)
    {
        EnsureDir();
        var existing = Load().Select(c => c.Code).ToHashSet(StringComparer.Ordinal);
        var stored = new List<ChzStoredCode>();
        // Every code from one call gets the same timestamp, so the codes land in a single batch in
        // GetBatches.
        var loadedAt = DateTime.Now;
        foreach (var code in codes ?? Enumerable.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(code) || existing.Contains(code))
                continue;
            stored.Add(new ChzStoredCode
            {
                OrderId = orderId ?? "",
                Gtin = gtin ?? "",
                Code = code,
                ProductGroup = productGroup ?? "",
                LoadedAt = loadedAt,
                Status = StatusLoaded
            });
            existing.Add(code);
        }

        if (stored.Count == 0)
            return 0;

        // The existence check is taken before the writer opens, because opening in append mode
        // creates the file; the header is written only into a new file.
        var exists = File.Exists(StorePath);
        using var stream = new StreamWriter(StorePath, append: true, Encoding.UTF8);
        if (!exists)
            stream.WriteLine("OrderId;GTIN;Code;ProductGroup;LoadedAt;Status;PrintedAt;TemplateName");
        foreach (var row in stored)
            stream.WriteLine(ToStoreLine(row));

        return stored.Count;
    }

    /// <summary>
    /// Codes loaded for the same order and GTIN on the same calendar day merge into one batch, even
    /// if they came from separate calls. Codes that are sent to print or failed count only in
    /// TotalCount. For example, with 10 codes of which 3 are printed and 1 failed, TotalCount is
    /// 10, AvailableCount is 6 and PrintedCount is 3.
    /// </summary>
    public static IReadOnlyList<ChzCodeBatch> GetBatches()
    {
        return Load()
            .GroupBy(c => new { c.OrderId, c.Gtin, c.LoadedAt.Date })
            .Select(g => new ChzCodeBatch
            {
                OrderId = g.Key.OrderId,
                Gtin = g.Key.Gtin,
                LoadedDate = g.Key.Date,
                TotalCount = g.Count(),
                AvailableCount = g.Count(c => c.Status == StatusLoaded),
                PrintedCount = g.Count(c => c.Status == StatusPrinted)
            })
            .OrderByDescending(b => b.LoadedDate)
            .ThenBy(b => b.OrderId)
            .ToList();
    }

    /// <summary>
    /// Overwrites the selected-codes file with the StatusLoaded codes of the given batches, plus a
    /// header. Batches are matched through BatchKey on the date only, the same key GetBatches
    /// groups by. A null or empty batch list leaves just the header and returns 0.
    /// </summary>
    public static int ExportSelectedForDataSource(IEnumerable<ChzCodeBatch> batches)
    {
        EnsureDir();
        var keys = new HashSet<string>((batches ?? Enumerable.Empty<ChzCodeBatch>()).Select(BatchKey));
        var rows = Load()
            .Where(c => c.Status == StatusLoaded && keys.Contains(BatchKey(c.OrderId, c.Gtin, c.LoadedAt.Date)))
            .ToList();

        using var stream = new StreamWriter(SelectedPath, append: false, Encoding.UTF8);
        stream.WriteLine("Полный КМ;КМ без криптохвоста;GTIN;Дата загрузки");
        foreach (var row in rows)
            stream.WriteLine($"{Escape(row.Code)};{Escape(GetCodeWithoutCryptoTail(row.Code))};{Escape(row.Gtin)};{Escape(row.LoadedAt.ToString("dd.MM.yyyy HH:mm:ss"))}");

        return rows.Count;
    }

    /// <summary>
    /// Строит DataTable КМ выбранных пачек.
    /// </summary>
    public static DataTable BuildDataTableForBatches(IEnumerable<ChzCodeBatch> batches)
    {
        var dt = new DataTable();
        dt.Columns.Add("Статус печати", typeof(string));
        dt.Columns.Add("Копий печати", typeof(string));
        dt.Columns.Add("Полный КМ", typeof(string));
        dt.Columns.Add("КМ без криптохвоста", typeof(string));
        dt.Columns.Add("GTIN", typeof(string));
        dt.Columns.Add("Дата загрузки", typeof(string));

        // Uses the same batch-key and status filter as ExportSelectedForDataSource, so the table
        // and the exported file hold the same codes.
        var keys = new HashSet<string>((batches ?? Enumerable.Empty<ChzCodeBatch>()).Select(BatchKey));
        var rows = Load()
            .Where(c => c.Status == StatusLoaded && keys.Contains(BatchKey(c.OrderId, c.Gtin, c.LoadedAt.Date)));

        foreach (var row in rows)
        {
            var r = dt.NewRow();
            // Because of the filter, this column always reads StatusLoaded here.
            r[0] = GetDisplayStatus(row.Status);
            r[1] = "1";
            r[2] = row.Code;
            r[3] = GetCodeWithoutCryptoTail(row.Code);
            r[4] = row.Gtin;
            r[5] = row.LoadedAt.ToString("dd.MM.yyyy HH:mm:ss");
            dt.Rows.Add(r);
        }
        // Marks all rows as Unchanged, so a consumer that tracks row state starts from a clean
        // baseline.
        dt.AcceptChanges();
        return dt;
    }

    public static string GetCodeWithoutCryptoTail(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return "";

        // Searches for the key "91" only from index 18 onward when the code is longer than 18
        // characters. The key is the "91" whose four characters are followed by "92" (after a group
        // separator or not), so a "91" inside the serial is passed over. For a code with the key at
        // index 25, the first 25 characters are returned. If no key is found, the whole code is
        // returned.
        var start = code.Length > 18 ? 18 : 0;
        var key = Regex.Match(code[start..], "91.{4}\u001d?92");
        var idx = key.Success ? start + key.Index : -1;
        // A key found at index 0 returns the whole code, because idx must be greater than zero.
        return idx > 0 ? code[..idx] : code;
    }

    /// <summary>
    /// Blank input becomes StatusLoaded, and every other value, known or unknown, is returned
    /// unchanged.
    /// </summary>
    public static string GetDisplayStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status))
            return StatusLoaded;
        if (status == StatusLoaded)
            return StatusLoaded;
        if (status == StatusSentToPrint)
            return StatusSentToPrint;
        if (status == StatusPrinted)
            return StatusPrinted;
        if (status == StatusPrintError)
            return StatusPrintError;
        return status;
    }

    /// <summary>
    /// A code passed in counts as a match either as the full code or as its
    /// GetCodeWithoutCryptoTail form. Codes already marked printed are left alone, so they keep
    /// their first PrintedAt and template. Returns the number of rows changed, or 0 without writing
    /// if nothing matched or the store does not exist.
    /// </summary>
    public static int MarkPrinted(IEnumerable<string> codes, string? templateName)
    {
        var codeSet = new HashSet<string>((codes ?? Enumerable.Empty<string>()).Where(c => !string.IsNullOrWhiteSpace(c)), StringComparer.Ordinal);
        if (codeSet.Count == 0 || !File.Exists(StorePath))
            return 0;

        // Load returns new objects on each call, so changing these rows affects only what is
        // written back below.
        var rows = Load().ToList();
        var changed = 0;
        var printedAt = DateTime.Now;
        foreach (var row in rows)
        {
            if (!codeSet.Contains(row.Code) && !codeSet.Contains(GetCodeWithoutCryptoTail(row.Code)))
                continue;
            if (row.Status == StatusPrinted)
                continue;
            row.Status = StatusPrinted;
            row.PrintedAt = printedAt;
            row.TemplateName = templateName ?? "";
            changed++;
        }

        if (changed == 0)
            return 0;

        EnsureDir();
        // The store is overwritten in place, unlike ResetStatuses, which writes through a
        // temporary file.
        using var stream = new StreamWriter(StorePath, append: false, Encoding.UTF8);
        stream.WriteLine("OrderId;GTIN;Code;ProductGroup;LoadedAt;Status;PrintedAt;TemplateName");
        foreach (var row in rows)
            stream.WriteLine(ToStoreLine(row));
        return changed;
    }

    /// <summary>
    /// Throws on a blank order. Only StatusPrinted rows of that order are reset; codes that were
    /// sent to print or failed keep their status.
    /// </summary>
    public static int ResetPrintedForOrder(string orderId)
    {
        if (string.IsNullOrWhiteSpace(orderId))
            throw new ArgumentException("Не указан заказ.", nameof(orderId));

        return ResetStatuses(row => string.Equals(row.OrderId, orderId, StringComparison.Ordinal)
            && row.Status == StatusPrinted);
    }

    /// <summary>
    /// Rows are matched on the pair of order and code, so the same code under another order is not
    /// reset. Printed, sent and failed rows all return to StatusLoaded.
    /// </summary>
    public static int ResetSelectedCodes(IEnumerable<ChzStoredCode> selected)
    {
        var keys = (selected ?? Enumerable.Empty<ChzStoredCode>())
            .Select(row => (row.OrderId, row.Code))
            .ToHashSet();
        return ResetStatuses(row => keys.Contains((row.OrderId, row.Code))
            && (row.Status == StatusPrinted || row.Status == StatusSentToPrint || row.Status == StatusPrintError));
    }

    /// <summary>
    /// Returns the count of reset rows. PrintedAt is cleared and TemplateName emptied, so a reset
    /// row looks freshly loaded. When changed is above zero, rows came from an existing store,
    /// which File.Replace needs as its destination.
    /// </summary>
    private static int ResetStatuses(Func<ChzStoredCode, bool> shouldReset)
    {
        var rows = Load().ToList();
        var changed = 0;
        foreach (var row in rows)
        {
            if (!shouldReset(row))
                continue;
            row.Status = StatusLoaded;
            row.PrintedAt = null;
            row.TemplateName = "";
            changed++;
        }

        if (changed == 0)
            return 0;

        EnsureDir();
        var tempPath = StorePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // The writer must be closed before File.Replace, so it is scoped in its own block.
            using (var stream = new StreamWriter(tempPath, append: false, Encoding.UTF8))
            {
                stream.WriteLine("OrderId;GTIN;Code;ProductGroup;LoadedAt;Status;PrintedAt;TemplateName");
                foreach (var row in rows)
                    stream.WriteLine(ToStoreLine(row));
            }
            File.Replace(tempPath, StorePath, destinationBackupFileName: null);
        }
        finally
        {
            // Removes the temporary file if File.Replace did not consume it, for example when the
            // replace threw.
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }

        return changed;
    }

    /// <summary>
    /// The field order must match the indices read in Load. Dates use the round-trip "O" format
    /// with the invariant culture, which ParseDate reads back first.
    /// </summary>
    private static string ToStoreLine(ChzStoredCode row)
    {
        return string.Join(";",
            Escape(row.OrderId),
            Escape(row.Gtin),
            Escape(row.Code),
            Escape(row.ProductGroup),
            Escape(row.LoadedAt.ToString("O", CultureInfo.InvariantCulture)),
            Escape(row.Status),
            Escape(row.PrintedAt?.ToString("O", CultureInfo.InvariantCulture) ?? ""),
            Escape(row.TemplateName));
    }

    /// <summary>
    /// Quotes a value only when it contains a separator, a quote or a line break; inner quotes are
    /// doubled. For example, a;b"c becomes "a;b""c".
    /// </summary>
    private static string Escape(string? value)
    {
        value ??= "";
        var mustQuote = value.Contains(';') || value.Contains('"') || value.Contains('\r') || value.Contains('\n');
        value = value.Replace("\"", "\"\"");
        return mustQuote ? $"\"{value}\"" : value;
    }

    /// <summary>
    /// Walks the line one character at a time and tracks whether it is inside quotes. A semicolon
    /// splits fields only outside quotes, and "" inside quotes yields one quote. The last field is
    /// always added, so `a;"b;c";` gives a, b;c and an empty string.
    /// </summary>
    internal static string[] ParseCsvLine(string line)
    {
        var result = new List<string>();
        var sb = new StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (inQuotes)
            {
                if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    sb.Append('"');
                    i++;
                }
                else if (ch == '"')
                {
                    inQuotes = false;
                }
                else
                {
                    sb.Append(ch);
                }
            }
            else if (ch == '"')
            {
                inQuotes = true;
            }
            else if (ch == ';')
            {
                result.Add(sb.ToString());
                sb.Clear();
            }
            else
            {
                sb.Append(ch);
            }
        }
        result.Add(sb.ToString());
        return result.ToArray();
    }

    /// <summary>
    /// Tries the invariant round-trip form first, then the current culture. Anything unparseable
    /// becomes DateTime.MinValue, which ChzCodeBatch.LoadedDateText shows as empty.
    /// </summary>
    private static DateTime ParseDate(string value)
    {
        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
            return parsed;
        if (DateTime.TryParse(value, out parsed))
            return parsed;
        return DateTime.MinValue;
    }

    private static DateTime? ParseNullableDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        return ParseDate(value);
    }

    private static string BatchKey(ChzCodeBatch batch)
    {
        return BatchKey(batch.OrderId, batch.Gtin, batch.LoadedDate);
    }

    /// <summary>
    /// Only the date part is formatted, so any time of day on the same date produces the same key.
    /// </summary>
    private static string BatchKey(string orderId, string gtin, DateTime loadedDate)
    {
        return $"{orderId}|{gtin}|{loadedDate:yyyy-MM-dd}";
    }

    private static void EnsureDir()
    {
        if (!Directory.Exists(BaseDir))
            Directory.CreateDirectory(BaseDir);
    }
}

/// <summary>
/// A mutable row of the store, whose properties map to the eight CSV columns in order. MarkPrinted
/// and ResetStatuses change Status, PrintedAt and TemplateName on loaded instances before writing
/// them back.
/// </summary>
public class ChzStoredCode
{
    public string OrderId { get; set; } = "";
    public string Gtin { get; set; } = "";
    public string Code { get; set; } = "";
    public string ProductGroup { get; set; } = "";
    public DateTime LoadedAt { get; set; }
    public string Status { get; set; } = ChzCodeStore.StatusLoaded;
    public DateTime? PrintedAt { get; set; }
    public string TemplateName { get; set; } = "";
}

public class ChzCodeBatch
{
    /// <summary>
    /// GetBatches never sets this; it defaults to false.
    /// </summary>
    public bool IsSelected { get; set; }
    public string OrderId { get; set; } = "";
    public string Gtin { get; set; } = "";
    public DateTime LoadedDate { get; set; }
    public int TotalCount { get; set; }
    public int AvailableCount { get; set; }
    public int PrintedCount { get; set; }
    public string LoadedDateText => LoadedDate == DateTime.MinValue ? "" : LoadedDate.ToString("dd.MM.yyyy");
}
