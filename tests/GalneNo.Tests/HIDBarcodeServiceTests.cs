using System.Reflection;
using Xunit;

namespace GalneNo.Tests;

/// <summary>
/// The scanner's keyboard reports reach ProcessHIDData from the device's read loop; with no device
/// here they are handed to it directly.
/// </summary>
public class HIDBarcodeServiceTests
{
    private static readonly MethodInfo Process =
        typeof(HIDBarcodeService).GetMethod("ProcessHIDData", BindingFlags.NonPublic | BindingFlags.Instance)!;

    private static byte[] Report(params byte[] keys) => new byte[] { 0, 0 }.Concat(keys).ToArray();

    /// <summary>The codes that a new service reports for these keyboard reports, handed to it in order.</summary>
    private static List<string> Scan(params byte[][] reports)
    {
        using var service = new HIDBarcodeService();
        var scanned = new List<string>();
        service.BarcodeScanned += (_, data) => scanned.Add(data.Barcode);
        foreach (var report in reports)
            Process.Invoke(service, new object[] { report, report.Length });
        return scanned;
    }

    [Fact]
    public void KeyReportsUpToEnterGiveOneCode()
    {
        Assert.Equal(new[] { "10a-0.3", "2", "3" }, Scan(
            Report(0x1E, 0x27, 0, 0, 0, 0),    // "10"
            Report(0x04, 0x2D, 0x62, 0x37),    // "a-0."
            Report(0x5B, 0x3A),                // "3" and F1, which has no character
            Report(0x28),                      // Enter ends the code
            Report(0x28),                      // Enter with nothing read is no code
            Report(0x1F, 0x28, 0x20, 0x28)));  // two codes in one report
    }

    [Fact]
    public void ReportShorterThanTheKeyBytesIsIgnored()
    {
        Assert.Equal(new[] { "2" }, Scan(new byte[] { 0, 0x1E }, Report(0x1F), Report(0x28)));
    }

    [Fact]
    public void ShiftGivesUpperCaseLettersAndShiftedSymbols()
    {
        // Byte 0 holds the modifiers: 0x02 is left Shift, 0x20 right Shift.
        Assert.Equal(new[] { "A!_\"a1" }, Scan(
            new byte[] { 0x02, 0, 0x04, 0x1E, 0, 0, 0, 0 },   // "A!"
            new byte[] { 0x20, 0, 0x2D, 0x34, 0, 0, 0, 0 },   // "_\""
            Report(0x04, 0x1E, 0x28)));                       // "a1", Enter
    }
}
