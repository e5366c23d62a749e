using System.Text;
using GalneNo.Utilites;
using Xunit;

namespace GalneNo.Tests;

/// <summary>Raster printer jobs built from an image, checked against the languages' rules.</summary>
public class PrinterLanguagesTests
{
    private static byte[] White(int width, int height)
    {
        var bgra = new byte[width * 4 * height];
        Array.Fill(bgra, (byte)255);
        return bgra;
    }

    private static void Black(byte[] bgra, int width, int x, int y)
    {
        int p = (y * width + x) * 4;
        bgra[p] = bgra[p + 1] = bgra[p + 2] = 0;
    }

    private static int IndexOf(byte[] data, string text, int from = 0)
    {
        var needle = Encoding.ASCII.GetBytes(text);
        for (int i = from; i <= data.Length - needle.Length; i++)
            if (data.AsSpan(i, needle.Length).SequenceEqual(needle)) return i;
        return -1;
    }

    /// <summary>Reads RLE.Compress output: marker first; marker + n (n &lt; 3) is n+1 markers, marker + n + symbol a run of n+1.</summary>
    private static byte[] Unrle(ReadOnlySpan<byte> data)
    {
        var output = new List<byte>();
        byte marker = data[0];
        for (int i = 1; i < data.Length;)
        {
            byte b = data[i++];
            if (b != marker) { output.Add(b); continue; }
            int n = data[i++];
            if ((n & 0x80) != 0) n = ((n & 0x7F) << 8) | data[i++];
            byte symbol = n < 3 ? marker : data[i++];
            output.AddRange(Enumerable.Repeat(symbol, n + 1));
        }
        return output.ToArray();
    }

    private static (int rowBytes, int height, int mode, byte[] data) Bitmap(byte[] job)
    {
        int start = IndexOf(job, "BITMAP 0,0,");
        int end = start;
        for (int commas = 0; commas < 5; end++) if (job[end] == ',') commas++;
        var fields = Encoding.ASCII.GetString(job, start + 7, end - start - 8).Split(',');
        int tail = IndexOf(job, "\r\nPRINT ", end);
        return (int.Parse(fields[2]), int.Parse(fields[3]), int.Parse(fields[4]), job[end..tail]);
    }

    private static bool Dot(byte[] plane, int rowBytes, int row, int column) =>
        (plane[row * rowBytes + column / 8] & (1 << (7 - column % 8))) == 0;

    [Fact]
    public void Tspl_sheet_of_two_rows_is_one_rle_bitmap_turned_half_round_with_a_white_gap()
    {
        // 20 x 10 pixels: two labels of 5 rows, a dot in the top-left of the first and at (16, 5)
        // in the second.
        var image = White(20, 10);
        Black(image, 20, 0, 0);
        Black(image, 20, 16, 5);

        byte[] job = PrinterLanguages.Tspl(image, 20, 10, 80, 40, 30, 2, 203, 12, 4, 2);

        string head = Encoding.ASCII.GetString(job, 0, IndexOf(job, "BITMAP"));
        Assert.StartsWith("SIZE 40 mm, 62 mm\r\nGAP 2 mm,0\r\n", head);
        Assert.Contains("DENSITY 12\r\nSPEED 4\r\n", head);
        Assert.EndsWith("\r\nPRINT 1,2\r\n", Encoding.ASCII.GetString(job));

        var (rowBytes, height, mode, data) = Bitmap(job);
        int gap = (int)Math.Round(2 / 25.4 * 203);
        Assert.Equal(3, rowBytes);
        Assert.Equal(10 + gap, height);
        Assert.Equal(3, mode);
        byte[] plane = Unrle(data);
        Assert.Equal(rowBytes * height, plane.Length);

        // Rows go out bottom first and mirrored: the first label's top-left dot is the last row's
        // rightmost pixel, the second label's dot comes before the gap.
        Assert.True(Dot(plane, rowBytes, height - 1, 19));
        Assert.True(Dot(plane, rowBytes, 4, 3));
        Assert.Equal(2, Enumerable.Range(0, height).Sum(r => Enumerable.Range(0, 20).Count(c => Dot(plane, rowBytes, r, c))));
        // The gap rows and the padding bits stay white.
        for (int r = 5; r < 5 + gap; r++)
            Assert.All(plane.Skip(r * rowBytes).Take(rowBytes), b => Assert.Equal(255, b));
        Assert.All(Enumerable.Range(0, height), r => Assert.Equal(0x0F, plane[r * rowBytes + 2] & 0x0F));
    }

    [Fact]
    public void Tspl_bitmap_that_rle_does_not_shorten_goes_out_plain()
    {
        var random = new Random(7);
        var image = White(64, 16);
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 64; x++)
                if (random.Next(2) == 0) Black(image, 64, x, y);

        var (rowBytes, height, mode, data) = Bitmap(PrinterLanguages.Tspl(image, 64, 16, 256, 8, 2, 1, 203, 8, 3, 1));

        Assert.Equal(0, mode);
        Assert.Equal(rowBytes * height, data.Length);
        Assert.Equal(TsplRaster.PackBgra(image, 64, 16, 256), data);
    }

    [Fact]
    public void Shipped_language_list_names_a_maker_for_each_language_printed_raw()
    {
        // printer_languages.ini as 001 ships it to its working folder: "name start=language" under [makers].
        var lines = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "printer_languages.ini"));
        var makers = lines.SkipWhile(l => l != "[makers]").Skip(1).TakeWhile(l => !l.StartsWith('[')).ToHashSet();
        Assert.Superset(new HashSet<string> { "Printronix=pgl", "TSC=tspl", "Bixolon=slcs", "Zebra=zpl" }, makers);
    }

    [Fact]
    public void Zpl_image_field_holds_rows_top_down_with_set_bits_as_dots()
    {
        var image = White(10, 4);
        Black(image, 10, 0, 0);
        Black(image, 10, 9, 3);

        string job = PrinterLanguages.Zpl(image, 10, 4, 40, 3, 5, "E2001234");

        Assert.StartsWith("^XA^PW10^LL4", job);
        Assert.Contains("^RFW,H^FDE2001234^FS", job);
        Assert.EndsWith("^PQ5^XZ", job);
        // ^GFA,total,total,bytes per row,hex: 2 bytes x 4 rows.
        Assert.Contains("^FO0,0^GFA,8,8,2,8000000000000040^FS", job);
    }
}
