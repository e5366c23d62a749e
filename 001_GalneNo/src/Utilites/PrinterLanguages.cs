using System.IO;
using System.Globalization;
using System.Text;

namespace GalneNo.Utilites;

/// <summary>
/// Printer jobs in the label printers' own languages: a rendered label sheet as one raster image
/// (TSPL, ZPL, EPL, SLCS), and label elements as the languages' text, barcode and drawing commands.
/// Images come as straight BGRA rows; sizes of the commands are in printer dots.
/// </summary>
internal static class PrinterLanguages
{
    /// <summary>Gap between labels on a roll, used for the media setup of the raster jobs.</summary>
    internal const double GapMm = 2;

    private static string Inv(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    internal static int Dots(double mm, int dpi) => (int)Math.Round(mm / 25.4 * dpi);

    /// <summary>
    /// TSPL job of a sheet of rows labels: the media is the whole sheet with a gap between
    /// rows (white rows are put into the image there), the plane is packed by TsplRaster and,
    /// when that makes it shorter, compressed with RLE (BITMAP mode 3; else mode 0 plain).
    /// </summary>
    internal static byte[] Tspl(byte[] bgra, int width, int height, int stride, double widthMm, double labelHeightMm,
        int rows, int dpi, int density, int speed, int copies)
    {
        rows = Math.Max(1, rows);
        int gapDots = Dots(GapMm, dpi);
        int labelDots = height / rows;
        int fullHeight = labelDots * rows + gapDots * (rows - 1);
        var sheet = new byte[stride * fullHeight];
        // White (and opaque) background for the gap rows.
        Array.Fill(sheet, (byte)255);
        for (int r = 0; r < rows; r++)
            Buffer.BlockCopy(bgra, r * labelDots * stride, sheet, r * (labelDots + gapDots) * stride, labelDots * stride);
        byte[] plane = TsplRaster.PackBgra(sheet, width, fullHeight, stride);
        int rowBytes = (width + 7) / 8;

        byte[] rle = new byte[plane.Length + plane.Length / 256 + 16];
        int rleLength = RLE.Compress(plane, ref rle, (uint)plane.Length);
        bool compressed = rleLength > 0 && rleLength < plane.Length;

        using var ms = new MemoryStream();
        void Text(string s) { var b = Encoding.ASCII.GetBytes(s); ms.Write(b, 0, b.Length); }
        Text(TsplRaster.MediaCommands(widthMm, TsplRaster.SheetLength(labelHeightMm, GapMm, rows), GapMm).TrimStart('\r', '\n') + "\r\n");
        Text(Inv($"DENSITY {Math.Clamp(density, 0, 15)}\r\nSPEED {Math.Max(1, speed)}\r\nDIRECTION 0\r\nREFERENCE 0,0\r\nCLS\r\n"));
        Text(Inv($"BITMAP 0,0,{rowBytes},{fullHeight},{(compressed ? 3 : 0)},"));
        ms.Write(compressed ? rle : plane, 0, compressed ? rleLength : plane.Length);
        Text(Inv($"\r\nPRINT 1,{Math.Max(1, copies)}\r\n"));
        return ms.ToArray();
    }

    /// <summary>Rows top-down, leftmost pixel in the high bit, 1 = dot (TsplRaster's plane turned back and inverted).</summary>
    internal static byte[] DotPlane(byte[] bgra, int width, int height, int stride)
    {
        byte[] packed = TsplRaster.PackBgra(bgra, width, height, stride);
        int rowBytes = (width + 7) / 8;
        var plane = new byte[rowBytes * height];
        for (int y = 0; y < height; y++)
        {
            int src = (height - 1 - y) * rowBytes;
            for (int x = 0; x < width; x++)
            {
                int sx = width - 1 - x;
                bool white = (packed[src + sx / 8] & (1 << (7 - sx % 8))) != 0;
                if (!white) plane[y * rowBytes + x / 8] |= (byte)(1 << (7 - x % 8));
            }
        }
        return plane;
    }

    /// <summary>ZPL job: the image as one ^GFA field (hex, 1 = dot), optionally writing an RFID tag.</summary>
    internal static string Zpl(byte[] bgra, int width, int height, int stride, int speed, int copies, string rfid)
    {
        byte[] plane = DotPlane(bgra, width, height, stride);
        int rowBytes = (width + 7) / 8;
        var sb = new StringBuilder();
        sb.Append(Inv($"^XA^PW{width}^LL{height}^PR{Math.Max(1, speed)}^LH0,0"));
        if (!string.IsNullOrEmpty(rfid)) sb.Append("^RFW,H^FD").Append(rfid).Append("^FS");
        sb.Append(Inv($"^FO0,0^GFA,{plane.Length},{plane.Length},{rowBytes},"));
        sb.Append(Convert.ToHexString(plane));
        sb.Append(Inv($"^FS^PQ{Math.Max(1, copies)}^XZ"));
        return sb.ToString();
    }

    /// <summary>EPL job: the image as GW data (binary, 0 = dot), the media as label length and gap.</summary>
    internal static byte[] Epl(byte[] bgra, int width, int height, int stride, int dpi, int density, int speed, int copies)
    {
        byte[] plane = DotPlane(bgra, width, height, stride);
        for (int i = 0; i < plane.Length; i++) plane[i] = (byte)~plane[i];
        int rowBytes = (width + 7) / 8;
        using var ms = new MemoryStream();
        void Text(string s) { var b = Encoding.ASCII.GetBytes(s); ms.Write(b, 0, b.Length); }
        Text(Inv($"\r\nN\r\nq{width}\r\nQ{height},{Dots(GapMm, dpi)}\r\nS{Math.Clamp(speed, 1, 6)}\r\nD{Math.Clamp(density, 0, 15)}\r\n"));
        Text(Inv($"GW0,0,{rowBytes},{height},"));
        ms.Write(plane, 0, plane.Length);
        Text(Inv($"\r\nP{Math.Max(1, copies)}\r\n"));
        return ms.ToArray();
    }

    /// <summary>
    /// SLCS job: label width and length, no margins, the image as an LD block (x, y, bytes per
    /// row and rows as 16-bit little-endian numbers, then the rows top-down with 1 = dot).
    /// </summary>
    internal static byte[] Slcs(byte[] bgra, int width, int height, int stride, int density, int speed, int copies)
    {
        byte[] plane = DotPlane(bgra, width, height, stride);
        int rowBytes = (width + 7) / 8;
        using var ms = new MemoryStream();
        void Text(string s) { var b = Encoding.ASCII.GetBytes(s); ms.Write(b, 0, b.Length); }
        void Word(int v) { ms.WriteByte((byte)(v & 0xFF)); ms.WriteByte((byte)((v >> 8) & 0xFF)); }
        Text(Inv($"CB\nSS{Math.Max(1, speed)}\nSD{Math.Clamp(density, 0, 20)}\nSW{width}\nSL{height}\nSM0,0\nLD"));
        Word(0);
        Word(0);
        Word(rowBytes);
        Word(height);
        ms.Write(plane, 0, plane.Length);
        Text(Inv($"\nP{Math.Max(1, copies)}\n"));
        return ms.ToArray();
    }

    /// <summary>One element of a label as printer commands (positions and sizes in dots).</summary>
    internal record Item(int Kind, int X, int Y, int Width, int Height, int Thickness, int FontDots, int Rotation, string Value, int BarcodeType);

    internal const int KindText = 0, KindBarcode = 1, KindLine = 5, KindBox = 6;

    /// <summary>
    /// A label in the printer's own commands: texts in the scalable font, barcodes, lines and
    /// boxes. language is "zpl", "tspl" or "epl".
    /// </summary>
    internal static string Commands(string language, IEnumerable<Item> items, int widthDots, int heightDots, int dpi,
        int density, int speed, int copies, string rfid)
    {
        var sb = new StringBuilder();
        copies = Math.Max(1, copies);
        switch (language)
        {
            case "zpl":
                sb.Append(Inv($"^XA^CI28^PW{widthDots}^LL{heightDots}^PR{Math.Max(1, speed)}\r\n"));
                if (!string.IsNullOrEmpty(rfid)) sb.Append("^RFW,H^FD").Append(rfid).Append("^FS\r\n");
                foreach (var item in items)
                {
                    string r = "NRIB"[(item.Rotation / 90) & 3].ToString();
                    switch (item.Kind)
                    {
                        case KindText:
                            sb.Append(Inv($"^FO{item.X},{item.Y}^A0{r},{item.FontDots},{item.FontDots}^FB{item.Width},9,0,L^FD{item.Value}^FS\r\n"));
                            break;
                        case KindBarcode:
                            sb.Append(Inv($"^FO{item.X},{item.Y}")).Append(item.BarcodeType switch
                            {
                                1 => Inv($"^BQN,2,{Math.Max(1, item.Width / 25)}^FDQA,{item.Value}"),
                                2 => Inv($"^BX{r},{Math.Max(1, item.Width / 24)},200^FD{item.Value}"),
                                4 => Inv($"^BC{r},{item.Height},Y,N,N^FD{item.Value}"),
                                5 => Inv($"^B3{r},N,{item.Height},Y,N^FD{item.Value}"),
                                _ => Inv($"^BE{r},{item.Height},Y,N^FD{item.Value}")
                            }).Append("^FS\r\n");
                            break;
                        case KindLine:
                            sb.Append(Inv($"^FO{item.X},{item.Y}^GB{item.Width},{Math.Max(1, item.Thickness)},{Math.Max(1, item.Thickness)}^FS\r\n"));
                            break;
                        case KindBox:
                            sb.Append(Inv($"^FO{item.X},{item.Y}^GB{item.Width},{item.Height},{Math.Max(1, item.Thickness)}^FS\r\n"));
                            break;
                    }
                }
                sb.Append(Inv($"^PQ{copies}^XZ\r\n"));
                break;
            case "tspl":
                sb.Append(Inv($"SIZE {widthDots * 25.4 / dpi:0.##} mm, {heightDots * 25.4 / dpi:0.##} mm\r\nGAP {GapMm:0.##} mm,0\r\n"));
                sb.Append(Inv($"DENSITY {Math.Clamp(density, 0, 15)}\r\nSPEED {Math.Max(1, speed)}\r\nDIRECTION 0\r\nCLS\r\n"));
                foreach (var item in items)
                {
                    switch (item.Kind)
                    {
                        case KindText:
                            sb.Append(Inv($"TEXT {item.X},{item.Y},\"0\",{item.Rotation},{Math.Max(1, item.FontDots * 72 / dpi)},{Math.Max(1, item.FontDots * 72 / dpi)},\"{item.Value?.Replace("\"", "\\[\"]")}\"\r\n"));
                            break;
                        case KindBarcode:
                            sb.Append(item.BarcodeType switch
                            {
                                1 => Inv($"QRCODE {item.X},{item.Y},M,{Math.Max(1, item.Width / 25)},A,{item.Rotation},\"{item.Value}\"\r\n"),
                                2 => Inv($"DMATRIX {item.X},{item.Y},{item.Width},{item.Height},\"{item.Value}\"\r\n"),
                                4 => Inv($"BARCODE {item.X},{item.Y},\"128\",{item.Height},1,{item.Rotation},2,2,\"{item.Value}\"\r\n"),
                                5 => Inv($"BARCODE {item.X},{item.Y},\"39\",{item.Height},1,{item.Rotation},2,4,\"{item.Value}\"\r\n"),
                                _ => Inv($"BARCODE {item.X},{item.Y},\"EAN13\",{item.Height},1,{item.Rotation},2,2,\"{item.Value}\"\r\n")
                            });
                            break;
                        case KindLine:
                            sb.Append(Inv($"BAR {item.X},{item.Y},{item.Width},{Math.Max(1, item.Thickness)}\r\n"));
                            break;
                        case KindBox:
                            sb.Append(Inv($"BOX {item.X},{item.Y},{item.X + item.Width},{item.Y + item.Height},{Math.Max(1, item.Thickness)}\r\n"));
                            break;
                    }
                }
                sb.Append(Inv($"PRINT 1,{copies}\r\n"));
                break;
            case "epl":
                sb.Append(Inv($"\r\nN\r\nq{widthDots}\r\nQ{heightDots},{Dots(GapMm, dpi)}\r\nS{Math.Clamp(speed, 1, 6)}\r\nD{Math.Clamp(density, 0, 15)}\r\n"));
                foreach (var item in items)
                {
                    int r = (item.Rotation / 90) & 3;
                    switch (item.Kind)
                    {
                        case KindText:
                            // Font 4 (the largest resident font) scaled by whole multiples.
                            int m = Math.Clamp(item.FontDots / 24, 1, 9);
                            sb.Append(Inv($"A{item.X},{item.Y},{r},4,{m},{m},N,\"{item.Value?.Replace("\"", "\\\"")}\"\r\n"));
                            break;
                        case KindBarcode:
                            sb.Append(item.BarcodeType switch
                            {
                                1 => Inv($"b{item.X},{item.Y},Q,s{Math.Max(1, item.Width / 25)},\"{item.Value}\"\r\n"),
                                2 => Inv($"b{item.X},{item.Y},D,c{item.Width},r{item.Height},\"{item.Value}\"\r\n"),
                                4 => Inv($"B{item.X},{item.Y},{r},1,2,2,{item.Height},B,\"{item.Value}\"\r\n"),
                                5 => Inv($"B{item.X},{item.Y},{r},3,2,4,{item.Height},B,\"{item.Value}\"\r\n"),
                                _ => Inv($"B{item.X},{item.Y},{r},E30,2,2,{item.Height},B,\"{item.Value}\"\r\n")
                            });
                            break;
                        case KindLine:
                            sb.Append(Inv($"LO{item.X},{item.Y},{item.Width},{Math.Max(1, item.Thickness)}\r\n"));
                            break;
                        case KindBox:
                            sb.Append(Inv($"X{item.X},{item.Y},{Math.Max(1, item.Thickness)},{item.X + item.Width},{item.Y + item.Height}\r\n"));
                            break;
                    }
                }
                sb.Append(Inv($"P{copies}\r\n"));
                break;
            default:
                throw new NotSupportedException($"Printer commands for '{language}' are not available; print it as an image.");
        }
        return sb.ToString();
    }
}
