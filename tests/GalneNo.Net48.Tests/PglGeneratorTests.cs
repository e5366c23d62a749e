using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using GalneNo;
using Xunit;

namespace GalneNo.Net48.Tests
{
    /// <summary>The PGL job PglGenerator makes of a label image, checked against PGL and PCX rules.</summary>
    public class PglGeneratorTests
    {
        private const double K = 96.0 / 25.4;

        /// <summary>PCX run-length data: a byte with the top two bits set holds a count (low 6 bits) for the next byte.</summary>
        private static byte[] UnPcx(byte[] data, int offset, int length)
        {
            var output = new System.Collections.Generic.List<byte>();
            for (int i = offset; i < offset + length;)
            {
                byte b = data[i++];
                if ((b & 0xC0) == 0xC0) output.AddRange(Enumerable.Repeat(data[i++], b & 0x3F));
                else output.Add(b);
            }
            return output.ToArray();
        }

        [Fact]
        public void Label_image_becomes_setup_rfid_pcx_logo_and_form_with_the_copies()
        {
            // A 40 x 20 mm label at 203 dpi with a black block in its top-left corner.
            string job;
            using (var image = ImageWithBlock(Color.White))
                job = PglGenerator.GeneratePglFromImage(image, false, 10, 4, 40 * K, 20 * K, K, 203 / 25.4, 0, 2, "3000ABCD", 128, 203);
            byte[] bytes = Encoding.GetEncoding(1251).GetBytes(job);

            // Setup: engine size in thousandths of an inch (40 mm = 1574), intensity, speed.
            Assert.StartsWith("!PTX_SETUP\r\nENGINE-WIDTH;1574:LENGTH;787:MIRROR;0.\r\nPTX_END\r\n", job);
            Assert.Contains("~PAPER;INTENSITY 10\r\n~PAPER;SPEED IPS 4\r\n", job);
            Assert.Contains("~RFID\r\nWRITE;DATA;3000ABCD\r\nEND\r\n", job);

            // The logo header gives the byte count of the PCX that follows its line feed, up to ~RASTEREND.
            int logo = job.IndexOf("~LOGO;IMG_LOGO;PCX;", StringComparison.Ordinal);
            int lf = job.IndexOf('\n', logo);
            int count = int.Parse(job.Substring(logo + 19, lf - logo - 19));
            Assert.Equal(lf + 1 + count, job.IndexOf("~RASTEREND\r\n", lf, StringComparison.Ordinal));

            // PCX header: ZSoft, RLE, 1 bit, 100 x 50, rows padded to an even byte count (14).
            int pcx = lf + 1;
            Assert.Equal(0x0A, bytes[pcx]);
            Assert.Equal(1, bytes[pcx + 2]);
            Assert.Equal(1, bytes[pcx + 3]);
            Assert.Equal(99, BitConverter.ToUInt16(bytes, pcx + 8));
            Assert.Equal(49, BitConverter.ToUInt16(bytes, pcx + 10));
            Assert.Equal(1, bytes[pcx + 65]);
            int rowBytes = BitConverter.ToUInt16(bytes, pcx + 66);
            Assert.Equal(14, rowBytes);

            // The run-length data holds every row; the block's 16 dark pixels of the first rows are
            // set bits, the rest of the image is clear.
            byte[] rows = UnPcx(bytes, pcx + 128, count - 128);
            Assert.Equal(rowBytes * 50, rows.Length);
            for (int y = 0; y < 50; y++)
                for (int x = 0; x < rowBytes; x++)
                    Assert.Equal(y < 4 && x < 2 ? 0xFF : 0x00, rows[y * rowBytes + x]);

            // The form places the logo at the origin and is printed with the copy count.
            Assert.Contains("~CREATE;IMG_FORM;1\r\nSCALE;DOT;203;203\r\nLOGO\r\n0;0;IMG_LOGO\r\nSTOP\r\nEND\r\n", job);
            Assert.EndsWith("~EXECUTE;IMG_FORM;2\r\n~NORMAL\r\n~DELETE FORM;IMG_FORM\r\n~DELETE LOGO;IMG_LOGO\r\n", job);
        }

        /// <summary>A 100 x 50 label image with a black 16 x 4 block in its top-left corner on the given background.</summary>
        private static Bitmap ImageWithBlock(Color background)
        {
            var image = new Bitmap(100, 50);
            using (var g = Graphics.FromImage(image))
            {
                g.Clear(background);
                g.FillRectangle(Brushes.Black, 0, 0, 16, 4);
            }
            return image;
        }

        /// <summary>Rows of 1-bit data, rowBytes each: only the block's first 2 bytes of the first 4 rows are set.</summary>
        private static void AssertOnlyBlock(byte[] rows, int rowBytes)
        {
            Assert.Equal(rowBytes * 50, rows.Length);
            for (int y = 0; y < 50; y++)
                for (int x = 0; x < rowBytes; x++)
                    Assert.Equal(y < 4 && x < 2 ? 0xFF : 0x00, rows[y * rowBytes + x]);
        }

        [Fact]
        public void Transparent_background_of_an_image_that_fits_the_label_prints_white()
        {
            string job;
            using (var image = ImageWithBlock(Color.Transparent))
                job = PglGenerator.GeneratePglFromImage(image, false, 10, 4, 40 * K, 20 * K, K, 203 / 25.4, 0, 1, null, 128, 203);
            byte[] bytes = Encoding.GetEncoding(1251).GetBytes(job);

            int logo = job.IndexOf("~LOGO;IMG_LOGO;PCX;", StringComparison.Ordinal);
            int lf = job.IndexOf('\n', logo);
            int count = int.Parse(job.Substring(logo + 19, lf - logo - 19));
            AssertOnlyBlock(UnPcx(bytes, lf + 1 + 128, count - 128), BitConverter.ToUInt16(bytes, lf + 1 + 66));
        }

        [Fact]
        public void PglEscapedPcxGenerator_prints_a_transparent_background_white()
        {
            string job;
            using (var image = ImageWithBlock(Color.Transparent))
                job = PglEscapedPcxGenerator.GeneratePglFromImage(image, false, 10, 4, 40 * K, 20 * K, K, 203 / 25.4, 1, null, 128, 203);

            // The logo's PCX follows its header line (ended by AppendLine) as text with \xHH escapes,
            // up to ~RASTEREND.
            string header = "~LOGO;IMG_LOGO;PCX" + Environment.NewLine;
            int start = job.IndexOf(header, StringComparison.Ordinal) + header.Length;
            string text = job.Substring(start, job.IndexOf("~RASTEREND", start, StringComparison.Ordinal) - start);
            var pcx = new System.Collections.Generic.List<byte>();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\\' && i + 3 < text.Length && text[i + 1] == 'x')
                {
                    pcx.Add(Convert.ToByte(text.Substring(i + 2, 2), 16));
                    i += 3;
                }
                else pcx.Add((byte)text[i]);
            }
            byte[] bytes = pcx.ToArray();
            AssertOnlyBlock(UnPcx(bytes, 128, bytes.Length - 128), BitConverter.ToUInt16(bytes, 66));
        }

        [Fact]
        public void PglUncompressedPcxGenerator_pcx_reads_back_as_its_header_declares()
        {
            string job;
            using (var image = ImageWithBlock(Color.White))
                job = PglUncompressedPcxGenerator.GeneratePglFromImage(image, false, 10, 4, 40 * K, 20 * K, K, 203 / 25.4, 1, null, 128, 203);

            // The PCX bytes follow the logo line, as code page 1251 text, up to ~RASTEREND.
            int start = job.IndexOf("~LOGO;IMG_LOGO;PCX\r\n", StringComparison.Ordinal) + 20;
            byte[] bytes = Encoding.GetEncoding(1251).GetBytes(
                job.Substring(start, job.IndexOf("~RASTEREND", start, StringComparison.Ordinal) - start));
            // Encoding 1 is run-length data, 0 raw rows; each row holds the header's bytes per line.
            byte[] rows = bytes[2] == 1 ? UnPcx(bytes, 128, bytes.Length - 128) : bytes.Skip(128).ToArray();
            AssertOnlyBlock(rows, BitConverter.ToUInt16(bytes, 66));
        }

        [Fact]
        public void PglHexBitmapGenerator_format_1_bitmap_gives_its_width_and_height()
        {
            string job;
            using (var image = new Bitmap(100, 50))
            {
                using (var g = Graphics.FromImage(image))
                    g.Clear(Color.White);
                job = PglHexBitmapGenerator.GeneratePglFromImage(image, false, 10, 4, 40 * K, 20 * K, K, 203 / 25.4, 1, null, 128, 203);
            }

            string bitmap = job.Split(new[] { "\r\n" }, StringSplitOptions.None).Single(l => l.StartsWith("BITMAP;"));
            Assert.Equal("BITMAP;0;0;100;50;" + new string('0', 13 * 50 * 2), bitmap);
        }

        [Fact]
        public void PglHexBitmapGenerator_prints_a_transparent_background_white()
        {
            string job;
            using (var image = ImageWithBlock(Color.Transparent))
                job = PglHexBitmapGenerator.GeneratePglFromImage1(image, false, 10, 4, 40 * K, 20 * K, K, 203 / 25.4, 1, null, 128, 203);

            string hex = job.Split(new[] { "\r\n" }, StringSplitOptions.None).Single(l => l.StartsWith("BITMAP;")).Substring("BITMAP;0;0;100;50;".Length);
            AssertOnlyBlock(Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray(), 13);
        }
    }
}
