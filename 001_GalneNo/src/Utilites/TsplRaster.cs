using System.Globalization;

namespace GalneNo.Utilites;

/// <summary>Formats absolute TSPL media and packs desktop bitmaps as one 1bpp TSPL plane.</summary>
internal static class TsplRaster
{
    /// <summary>Returns physical roll length from one label length, gap, and row count.</summary>
    internal static double SheetLength(double labelLength, double gap, int rows)
    {
        if (labelLength <= 0 || gap < 0 || rows < 1)
            throw new ArgumentOutOfRangeException(nameof(labelLength));
        // Gaps sit only between rows, none after the last. Example: 30 mm labels, 2 mm gap, 3 rows
        // give 94 mm.
        return labelLength * rows + gap * (rows - 1);
    }

    /// <summary>
    /// Invariant culture keeps the decimal point as '.', whatever the user's locale; the text
    /// starts with CRLF so it can be appended after an earlier command.
    /// </summary>
    internal static string MediaCommands(double width, double height, double gap)
        => string.Format(CultureInfo.InvariantCulture,
            "\r\nSIZE {0:0.###} mm, {1:0.###} mm\r\nGAP {2:0.###} mm,0", width, height, gap);

    /// <summary>Packs straight BGRA, leftmost-bit first, with one physical bottom row first.</summary>
    internal static byte[] PackBgra(byte[] pixels, int width, int height, int stride)
    {
        if (width < 1 || height < 1 || stride < checked(width * 4) || pixels == null
            || pixels.Length < checked(stride * height))
            throw new ArgumentException("Invalid raster dimensions.");
        // Rows are padded to whole bytes. Example: width 203 gives 26 bytes, and the last 5 bits
        // stay 1 (white).
        int rowBytes = checked(width + 7) / 8;
        var packed = new byte[checked(rowBytes * height)];
        // Starts all-white so padding bits and light pixels need no write.
        Array.Fill(packed, (byte)255);
        for (int physicalRow = 0; physicalRow < height; physicalRow++)
        {
            int sourceY = height - 1 - physicalRow;
            for (int x = 0; x < width; x++)
            {
                // Mirrors horizontally: output column x reads source column width-1-x, so the
                // packed plane is rotated 180 degrees together with the bottom-up row order.
                int p = sourceY * stride + (width - 1 - x) * 4;
                // Integer luma with 0.299/0.587/0.114 weights; BGRA puts red at offset 2 and blue
                // at 0. Example: pure red (255,0,0) gives 76, so it prints black.
                int luminance = (pixels[p + 2] * 299 + pixels[p + 1] * 587 + pixels[p] * 114) / 1000;
                // Pixels with alpha below 16 stay white whatever their colour; a set bit means
                // white, so only clearing a bit prints a dot.
                if (pixels[p + 3] >= 16 && luminance < 128)
                    packed[physicalRow * rowBytes + x / 8] &= (byte)~(1 << (7 - x % 8));
            }
        }
        return packed;
    }
}
