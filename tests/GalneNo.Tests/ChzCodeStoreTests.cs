/*
 * These tests exercise the static ChzCodeStore against a file kept under the PUBLIC folder. They
 * cover loading codes without duplicates, grouping codes into batches per order, marking codes
 * printed by full or short form, resetting codes back, exporting the available codes to a file
 * that ExcelData reads back, and cutting the crypto tail. Because the store is static, all tests
 * share its state. Each test relies on Dispose having removed the previous test's file, and xUnit
 * runs the tests of one class one after another.
 */
using GalneNo.Utilites;
using GalneNo.windows;
using Xunit;

namespace GalneNo.Tests;

/// <summary>
/// The store's folder is read once from PUBLIC, so every test of this class uses one temporary
/// folder, removed after each test.
/// </summary>
public class ChzCodeStoreTests : IDisposable
{
    /// <summary>
    /// The field is set the first time the constructor runs, before the constructor reads
    /// ChzCodeStore.StorePath, so the store's single read of PUBLIC sees the temporary folder.
    /// </summary>
    private static readonly string PublicDir = SetPublicDir();

    private const string Gtin = "04600000009119";
    // 01 + GTIN + 21 + serial, then 91 + key and 92 + crypto tail (group separators dropped).
    private const string Code1 = "01" + Gtin + "21" + "ABC123" + "91" + "EE06" + "92" + "tail1";
    /// <summary>
    /// Shares the GTIN and key with Code1 but has its own serial and tail, so the two are distinct
    /// codes of one product.
    /// </summary>
    private const string Code2 = "01" + Gtin + "21" + "XYZ789" + "91" + "EE06" + "92" + "tail2";

    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder, and the variable is changed for
    /// this process only.
    /// </summary>
    private static string SetPublicDir()
    {
        var dir = Directory.CreateTempSubdirectory("chz").FullName;
        Environment.SetEnvironmentVariable("PUBLIC", dir);
        return dir;
    }

    /// <summary>
    /// Runs before each test and fails it at once if the store picked up a different folder.
    /// </summary>
    public ChzCodeStoreTests() => Assert.StartsWith(PublicDir, ChzCodeStore.StorePath);

    /// <summary>
    /// Removes the store's file after each test, so the next test starts with no stored codes; the
    /// Exists check covers the case where the folder is already gone.
    /// </summary>
    public void Dispose()
    {
        if (Directory.Exists(PublicDir))
            Directory.Delete(PublicDir, true);
    }

    [Fact]
    public void LoadedCodesAreStoredOnceAndFormOneBatch()
    {
        // Four inputs give 2: the second Code1 and the blank string are not stored, and the next
        // call gives 0 because Code2 is already there.
        Assert.Equal(2, ChzCodeStore.AppendLoadedCodes("o1", Gtin, "milk", new[] { Code1, Code2, Code1, " " }));
        Assert.Equal(0, ChzCodeStore.AppendLoadedCodes("o1", Gtin, "milk", new[] { Code2 }));

        var codes = ChzCodeStore.Load();
        Assert.Equal(new[] { Code1, Code2 }, codes.Select(c => c.Code));
        Assert.All(codes, c => Assert.Equal(ChzCodeStore.StatusLoaded, c.Status));
        var batch = Assert.Single(ChzCodeStore.GetBatches());
        // Fields in order: order, total, available, printed; the single batch is order o1 with
        // both codes available.
        Assert.Equal(("o1", 2, 2, 0), (batch.OrderId, batch.TotalCount, batch.AvailableCount, batch.PrintedCount));

        var table = ChzCodeStore.BuildDataTableForBatches(new[] { batch });
        Assert.Equal(2, table.Rows.Count);
        // The short-form column holds Code1 cut after its serial, that is 01 + GTIN + 21ABC123.
        Assert.Equal(ChzCodeStore.GetCodeWithoutCryptoTail(Code1), table.Rows[0]["КМ без криптохвоста"]);
    }

    [Fact]
    public void PrintedCodeByItsShortFormIsMarkedOnceAndLeavesTheDataSource()
    {
        ChzCodeStore.AppendLoadedCodes("o1", Gtin, "milk", new[] { Code1, Code2 });

        // The short form finds the full stored code; marking it again by its full form counts 0
        // and keeps the first template, as checked below.
        Assert.Equal(1, ChzCodeStore.MarkPrinted(new[] { ChzCodeStore.GetCodeWithoutCryptoTail(Code1) }, "label.upt"));
        Assert.Equal(0, ChzCodeStore.MarkPrinted(new[] { Code1 }, "other.upt"));

        var printed = ChzCodeStore.Load().Single(c => c.Code == Code1);
        Assert.Equal((ChzCodeStore.StatusPrinted, "label.upt"), (printed.Status, printed.TemplateName));
        Assert.NotNull(printed.PrintedAt);
        var batch = Assert.Single(ChzCodeStore.GetBatches());
        Assert.Equal((1, 1), (batch.AvailableCount, batch.PrintedCount));
        // Only the available code is exported, giving a count of 1, so the selected file holds
        // Code2 but not Code1.
        Assert.Equal(1, ChzCodeStore.ExportSelectedForDataSource(new[] { batch }));
        Assert.Contains(Code2, File.ReadAllText(ChzCodeStore.SelectedPath));
        Assert.DoesNotContain(Code1, File.ReadAllText(ChzCodeStore.SelectedPath));
    }

    [Fact]
    public void ResetTakesPrintedCodesOfTheOrderOrTheSelectedRowsBack()
    {
        ChzCodeStore.AppendLoadedCodes("o1", Gtin, "milk", new[] { Code1, Code2 });
        ChzCodeStore.AppendLoadedCodes("o2", Gtin, "milk", new[] { "o2-code" });
        ChzCodeStore.MarkPrinted(new[] { Code1, Code2, "o2-code" }, "label.upt");

        // Only the two codes of o1 go back to loaded; o2-code stays printed, and Load keeps the
        // order in which codes were appended.
        Assert.Equal(2, ChzCodeStore.ResetPrintedForOrder("o1"));
        Assert.Equal(new[] { ChzCodeStore.StatusLoaded, ChzCodeStore.StatusLoaded, ChzCodeStore.StatusPrinted },
            ChzCodeStore.Load().Select(c => c.Status));
        var reset = ChzCodeStore.Load().Single(c => c.Code == Code1);
        // A reset clears the print time to null and the template name to an empty string.
        Assert.Equal((null, ""), (reset.PrintedAt, reset.TemplateName));

        // Order plus code: the same code under another order is left alone.
        Assert.Equal(0, ChzCodeStore.ResetSelectedCodes(new[] { new ChzStoredCode { OrderId = "o1", Code = "o2-code" } }));
        Assert.Equal(1, ChzCodeStore.ResetSelectedCodes(new[] { new ChzStoredCode { OrderId = "o2", Code = "o2-code" } }));
        // The writes leave no *.tmp file behind in the store's folder.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(ChzCodeStore.StorePath)!, "*.tmp"));
        // A blank order id is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => ChzCodeStore.ResetPrintedForOrder(" "));
    }

    [Fact]
    public void SeparatorsAndQuotesInValuesSurviveTheFile()
    {
        // The semicolons and quotes in these values must come back unchanged from Load.
        ChzCodeStore.AppendLoadedCodes("o;1", Gtin, "a\"b", new[] { "x;\"y\"" });

        var code = Assert.Single(ChzCodeStore.Load());
        Assert.Equal(("o;1", "a\"b", "x;\"y\""), (code.OrderId, code.ProductGroup, code.Code));
    }

    [Fact]
    public void SelectedCodesWithSeparatorsAndQuotesComeBackWholeAsTheLabelsTable()
    {
        ChzCodeStore.AppendLoadedCodes("o1", Gtin, "milk", new[] { "x;\"y\"", Code1 });
        ChzCodeStore.ExportSelectedForDataSource(ChzCodeStore.GetBatches());

        // "x;\"y\"" has no key after a serial, so its short form is the value itself.
        var table = new ExcelData(ChzCodeStore.SelectedPath);
        Assert.Equal(new[] { "x;\"y\"", Code1 }, table.ColumnValues(ExcelData.CodeColumn));
        Assert.Equal(new[] { "x;\"y\"", ChzCodeStore.GetCodeWithoutCryptoTail(Code1) }, table.ColumnValues("КМ без криптохвоста"));
    }

    /// <summary>
    /// The second and third cases differ only by group separators, and the separator before the key
    /// stays in the result. "0104600000000011215abc" has no key after its serial, and "91abc" has
    /// no serial at all; both come back unchanged, while a blank code gives an empty string.
    /// </summary>
    [Theory]
    // The tail is cut at the first "91" from index 18 on: the one inside the GTIN stays.
    [InlineData(Code1, "01" + Gtin + "21ABC123")]
    // A "91" inside the serial is not the key, with group separators or without.
    [InlineData("01" + Gtin + "21" + "AB91CD" + "91EE06" + "92tail", "01" + Gtin + "21AB91CD")]
    [InlineData("01" + Gtin + "21" + "AB91CD" + "\u001d91EE06" + "\u001d92tail", "01" + Gtin + "21AB91CD\u001d")]
    [InlineData("0104600000000011215abc", "0104600000000011215abc")]
    [InlineData("91abc", "91abc")]
    [InlineData(" ", "")]
    public void CryptoTailIsCutAtTheKeyAfterTheSerial(string code, string expected)
    {
        Assert.Equal(expected, ChzCodeStore.GetCodeWithoutCryptoTail(code));
    }
}
