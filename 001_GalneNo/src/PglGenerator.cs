using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace GalneNo
{
    /// <summary>
    /// Builds a printer job from a label image: scales the image to the label, thresholds it to 1
    /// bit, packs it as an RLE PCX logo and wraps it in setup, optional RFID, form, execute and
    /// delete commands.
    /// </summary>
    public static class PglGenerator
    {
        /// <summary>
        /// Изменяет размер изображения, чтобы он соответствовал размерам этикетки.
        /// </summary>
        /// <param name="source">Исходное изображение</param>
        /// <param name="labelWidthMm">Ширина этикетки в мм</param>
        /// <param name="labelHeightMm">Высота этикетки в мм</param>
        /// <param name="dpi">Разрешение печати (точек на дюйм)</param>
        /// <returns>Новое масштабированное изображение</returns>
        private static Bitmap ResizeToFitLabel(Image source, double labelWidthMm, double labelHeightMm, int dpi)
        {
            // Рассчитываем max размер в точках
            int maxWidthPx = (int)((labelWidthMm / 25.4) * dpi);
            // The casts truncate, so a 100 mm label at 300 dpi gives 1181 dots, not 1181.1.
            int maxHeightPx = (int)((labelHeightMm / 25.4) * dpi);

            // Проверяем, нужно ли масштабировать
            if (source.Width <= maxWidthPx && source.Height <= maxHeightPx)
            {
                // An image that already fits is copied unscaled, so a small image is never
                // enlarged; the copy lets the caller keep and dispose its own image.
                return new Bitmap(source);
            }

            // Рассчитываем масштаб с сохранением пропорций
            double scaleX = (double)maxWidthPx / source.Width;
            double scaleY = (double)maxHeightPx / source.Height;
            // Taking the smaller factor keeps the aspect ratio. For example, 2000x1000 into
            // 1181x800 gives min(0.59, 0.8) = 0.59, which is 1181x590.
            double scale = Math.Min(scaleX, scaleY);

            int newWidth = (int)(source.Width * scale);
            // Truncation can give 0 for a very thin source, and the Bitmap constructor throws on a
            // zero size.
            int newHeight = (int)(source.Height * scale);

            Bitmap resized = new Bitmap(newWidth, newHeight);
            using (Graphics g = System.Drawing.Graphics.FromImage(resized))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                // The white background keeps unpainted or transparent areas from thresholding as
                // black.
                g.Clear(Color.White);
                g.DrawImage(source, 0, 0, newWidth, newHeight);
            }
            return resized;
        }

        /// <summary>
        /// Основная функция генерации PGL
        /// Проверяет размер изображения и автоматически масштабирует при необходимости
        /// </summary>
        public static string GeneratePglFromImage(Image image, bool thermo, int burn, int speed, 
            double prW, double prH, double K, double Kp, double marginLeft, 
            int? copy = null, string? rfid = null, byte threshold = 128, int dpi = 300)
        {
            // Рассчитываем размер этикетки в мм
            double actualWidth = prW / K;
            // K divides the incoming sizes to get millimetres; a K of zero yields infinity, and
            // the int casts below then give an undefined value.
            double actualHeight = prH / K;

            // Масштабируем изображение, чтобы оно влезало в этикетку
            Bitmap scaledImage = ResizeToFitLabel(image, actualWidth, actualHeight, dpi);

            // The finally block disposes the scaled copy even if encoding throws; the caller's
            // image is never disposed here.
            try
            {
                // Конвертируем в PCX формат
                byte[] pcxFile = ConvertImageToPcx(scaledImage, threshold, dpi);

                // Рассчитываем размер логотипа в единицах печати
                int logoWidth = (int)((actualWidth / 25.4) * 1000);
                // The same millimetres are given in thousandths of an inch: 100 mm is 3937.
                int logoHeight = (int)((actualHeight / 25.4) * 1000);
                int printCopy = copy ?? 1;

                using var mem = new MemoryStream();
                // Code page 1251 needs the CodePages encoding provider registered on .NET 8, or
                // GetEncoding throws.
                Encoding enc = Encoding.GetEncoding(1251);

                // Инициализация
                void WriteText(string s)
                {
                    byte[] b = enc.GetBytes(s);
                    mem.Write(b, 0, b.Length);
                }

                // The setup block comes first so that engine size, intensity and speed are in
                // force before the logo and form are defined.
                WriteText("!PTX_SETUP\r\n");
                WriteText(string.Format("ENGINE-WIDTH;{0}:LENGTH;{1}:MIRROR;0.\r\n", logoWidth, logoHeight));
                WriteText("PTX_END\r\n");
                WriteText("~PAPER;ROTATE 0\r\n");
                WriteText(string.Format("~PAPER;INTENSITY {0}\r\n", burn));
                WriteText(string.Format("~PAPER;SPEED IPS {0}\r\n", speed));
                WriteText("~CONFIG\r\n");
                WriteText("END\r\n");

                // The RFID write is emitted before the logo and form; a null or empty rfid omits
                // the whole block.
                if (!string.IsNullOrEmpty(rfid))
                {
                    WriteText("~RFID\r\n");
                    // rfid is inserted verbatim, so a CR/LF inside it would end the command early.
                    WriteText("WRITE;DATA;" + rfid + "\r\n");
                    WriteText("END\r\n");
                }

                // Записываем PCX как логотип
                WriteText($"~LOGO;IMG_LOGO;PCX;{pcxFile.Length}");
                // A lone LF ends the header line, and the byte count in it tells the printer how
                // many raw bytes follow.
                mem.WriteByte(0x0A); // Перевод строки
                // Raw PCX bytes go into the stream directly, not through the encoding, so they are
                // not altered on the way in.
                mem.Write(pcxFile, 0, pcxFile.Length);
                WriteText("~RASTEREND\r\n");
                WriteText("END\r\n");

                // Создаём форму с логотипом, размещённым в левом верхнем углу
                WriteText("~CREATE;IMG_FORM;1\r\n");
                // Устанавливаем масштаб: dpi точек/дюйм
                WriteText($"SCALE;DOT;{dpi};{dpi}\r\n");
                WriteText("LOGO\r\n");
                // Размещаем логотип в начале координат (левый верхний угол)
                WriteText("0;0;IMG_LOGO\r\n");
                // STOP ends the LOGO field list, and END then closes the form.
                WriteText("STOP\r\n");
                WriteText("END\r\n");

                // Выполняем печать
                WriteText($"~EXECUTE;IMG_FORM;{printCopy}\r\n");
                WriteText("~NORMAL\r\n");
                // Deleting the form and logo afterwards frees the fixed names IMG_FORM and
                // IMG_LOGO for the next job.
                WriteText("~DELETE FORM;IMG_FORM\r\n");
                WriteText("~DELETE LOGO;IMG_LOGO\r\n");
                
                // The whole buffer, PCX bytes included, is decoded through code page 1251, which
                // is one byte per char. The caller must encode with 1251 to get the same bytes
                // back.
                return enc.GetString(mem.ToArray());
            }
            finally
            {
                scaledImage?.Dispose();
            }
        }

        /// <summary>
        /// Конвертирует изображение в PCX формат (1-битный, совместимый с Kingdee KD-660I)
        /// </summary>
        private static byte[] ConvertImageToPcx(Image image, byte threshold, int dpi)
        {
            // The copy gives the conversion its own Bitmap whatever Image subtype is passed in.
            using (Bitmap originalBitmap = new Bitmap(image))
            {
                // Конвертируем в черно-белое изображение
                using (Bitmap binaryBitmap = ConvertToBinaryBitmap(originalBitmap, threshold))
                {
                    // Конвертируем в PCX формат с RLE-сжатием
                    byte[] pcxData = CreatePcxWithRle(binaryBitmap, dpi);
                    return pcxData;
                }
            }
        }

        /// <summary>
        /// Преобразует цветное изображение в черно-белое (1-битное, для печати)
        /// </summary>
        private static Bitmap ConvertToBinaryBitmap(Bitmap image, byte threshold)
        {
            // Создаем изображение в оттенках серого
            Bitmap grayBitmap = ConvertToGrayscale(image);

            // New 1bpp bitmaps start zero-filled, so only dark pixels need a bit set, and every
            // other pixel stays 0.
            Bitmap binaryBitmap = new Bitmap(grayBitmap.Width, grayBitmap.Height, 
                System.Drawing.Imaging.PixelFormat.Format1bppIndexed);

            System.Drawing.Imaging.BitmapData grayData = grayBitmap.LockBits(
                new Rectangle(0, 0, grayBitmap.Width, grayBitmap.Height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            System.Drawing.Imaging.BitmapData binaryData = binaryBitmap.LockBits(
                new Rectangle(0, 0, binaryBitmap.Width, binaryBitmap.Height),
                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                System.Drawing.Imaging.PixelFormat.Format1bppIndexed);

            try
            {
                IntPtr grayPtr = grayData.Scan0;
                IntPtr binaryPtr = binaryData.Scan0;
                
                const int bytesPerPixel = 4; // Format32bppArgb = BGRA = 4 bytes

                for (int y = 0; y < grayBitmap.Height; y++)
                {
                    IntPtr srcRow = grayPtr + y * grayData.Stride;
                    IntPtr dstRow = binaryPtr + y * binaryData.Stride;
                    
                    for (int x = 0; x < grayBitmap.Width; x++)
                    {
                        // Читаем пиксель из 32bpp BGRA (порядок: B, G, R, A)
                        IntPtr pixelPtr = srcRow + x * bytesPerPixel;
                        byte b = Marshal.ReadByte(pixelPtr);
                        byte g = Marshal.ReadByte(pixelPtr + 1);
                        byte r = Marshal.ReadByte(pixelPtr + 2);
                        
                        // Вычисляем яркость: если темнее порога - точка печатается
                        int grayValue = (r + g + b) / 3;
                        
                        if (grayValue < threshold)
                        {
                            int byteOffset = x / 8;
                            // The leftmost pixel sits in the high bit, so x = 0 maps to bit 7 of
                            // byte 0 and x = 9 maps to bit 6 of byte 1.
                            int bitOffset = 7 - (x % 8);
                            
                            IntPtr destByte = dstRow + byteOffset;
                            // A read-modify-write is needed because eight pixels share one byte.
                            byte currentByte = Marshal.ReadByte(destByte);
                            byte newByte = (byte)(currentByte | (1 << bitOffset));
                            Marshal.WriteByte(destByte, newByte);
                        }
                    }
                }
            }
            finally
            {
                grayBitmap.UnlockBits(grayData);
                binaryBitmap.UnlockBits(binaryData);
                // The gray intermediate is disposed here; ownership of binaryBitmap passes to the
                // caller.
                grayBitmap.Dispose();
            }

            return binaryBitmap;
        }

        /// <summary>
        /// Преобразует изображение в 32bpp ARGB и применяет матрицу для получения серого
        /// </summary>
        private static Bitmap ConvertToGrayscale(Bitmap original)
        {
            // Создаем 32bpp ARGB копию
            Bitmap grayBitmap = new Bitmap(original.Width, original.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            // The luma weights, 0.299, 0.587 and 0.114, sum to 1, so white stays 255. Each column
            // writes the same value into R, G and B.
            using (Graphics g = System.Drawing.Graphics.FromImage(grayBitmap))
            {
                // Применяем серые масштабы
                System.Drawing.Imaging.ColorMatrix colorMatrix = new System.Drawing.Imaging.ColorMatrix(
                    new float[][]
                    {
                        new float[] { 0.299f, 0.299f, 0.299f, 0, 0 },
                        new float[] { 0.587f, 0.587f, 0.587f, 0, 0 },
                        new float[] { 0.114f, 0.114f, 0.114f, 0, 0 },
                        new float[] { 0, 0, 0, 1, 0 },
                        new float[] { 0, 0, 0, 0, 1 }
                    }
                );

                using System.Drawing.Imaging.ImageAttributes attributes = new System.Drawing.Imaging.ImageAttributes();
                attributes.SetColorMatrix(colorMatrix);

                // The white background keeps transparent areas of an image that needed no scaling
                // from thresholding as black.
                g.Clear(Color.White);
                g.DrawImage(original, new Rectangle(0, 0, original.Width, original.Height), 
                    0, 0, original.Width, original.Height, System.Drawing.GraphicsUnit.Pixel, attributes);
            }

            return grayBitmap;
        }

        /// <summary>
        /// Создает PCX файл с форматом для этикет-принтера Kingdee:
        /// 1-битный, с RLE-сжатием, строка выровнена по 2 байта.
        /// </summary>
        private static byte[] CreatePcxWithRle(Bitmap bitmap, int dpi)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Header (128 bytes)
                ushort xMax = (ushort)(bitmap.Width - 1);
                // The PCX bounds are inclusive, so a 1181-wide image stores Xmax 1180.
                ushort yMax = (ushort)(bitmap.Height - 1);
                
                // Расчёт выровненной ширины строки (выравнивание по 16 бит)
                int bytesPerRow = (bitmap.Width + 7) / 8;
                // PCX rows are padded to an even byte count. For example, a width of 1181 gives
                // 148 bytes, which becomes 148; a width of 1177 gives 148 as well, while 1169
                // gives 147, which becomes 148.
                if (bytesPerRow % 2 != 0) bytesPerRow++;
                
                byte[] header = new byte[128];
                header[0] = 0x0A; // Manufacturer
                header[1] = 0x05; // Version 5
                header[2] = 0x01; // RLE-сжатие (вкл)
                header[3] = 0x01; // Bits per pixel
                header[4] = 0x00; // Xmin low
                header[5] = 0x00; // Xmin high
                header[6] = 0x00; // Ymin low
                header[7] = 0x00; // Ymin high
                header[8] = (byte)(xMax & 0xFF);
                header[9] = (byte)((xMax >> 8) & 0xFF);
                header[10] = (byte)(yMax & 0xFF);
                header[11] = (byte)((yMax >> 8) & 0xFF);
                header[12] = (byte)(dpi & 0xFF);
                header[13] = (byte)((dpi >> 8) & 0xFF);
                header[14] = (byte)(dpi & 0xFF);
                header[15] = (byte)((dpi >> 8) & 0xFF);
                header[16] = 0x00;
                header[17] = 0x00;
                
                // Цвета: белый (255, 255, 255)
                header[19] = 0xFF; 
                header[20] = 0xFF; 
                // Palette entry 0 is left as black from the zeroed array, and entry 1 is set to
                // white.
                header[21] = 0xFF;
                
                // Число цветовых планов = 1 (монохромный)
                header[65] = 0x01; 
                // Байт на строку должен быть выровнен до 16 бит
                header[66] = (byte)(bytesPerRow & 0xFF);
                header[67] = (byte)((bytesPerRow >> 8) & 0xFF);
                
                header[68] = 0x01; // Palette type
                
                // The header is always exactly 128 bytes, and the pixel data follows it directly.
                ms.Write(header, 0, 128);

                var bitmapData = bitmap.LockBits(
                    new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly,
                    System.Drawing.Imaging.PixelFormat.Format1bppIndexed);

                try
                {
                    // The padding byte, when present, is never overwritten by the copy and stays 0
                    // on every row, because only (Width + 7) / 8 bytes are copied.
                    byte[] rowData = new byte[bytesPerRow];

                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        // Копируем данные строки из изображения без инверсии
                        System.Runtime.InteropServices.Marshal.Copy(
                            bitmapData.Scan0 + y * bitmapData.Stride,
                            rowData, 0, (bitmap.Width + 7) / 8);
                        
                        // RLE-сжатие без инверсии
                        byte[] encoded = RleEncode(rowData);
                        // Each row is encoded on its own, so no run crosses a row boundary.
                        ms.Write(encoded, 0, encoded.Length);
                    }
                }
                finally
                {
                    bitmap.UnlockBits(bitmapData);
                }

                return ms.ToArray();
            }
        }

        /// <summary>
        /// RLE-сжатие для PCX.
        /// Кодируются ВСЕ значения (и 1, и 0), инверсия НЕ применяется.
        /// </summary>
        private static byte[] RleEncode(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                int i = 0;
                while (i < data.Length)
                {
                    byte currentByte = data[i];
                    // Runs are capped at 63 because the count must fit in the low 6 bits of the
                    // 0xC0 marker.
                    int count = 1;
                    
                    // Считаем повторяющиеся байты
                    while (i + count < data.Length && 
                           data[i + count] == currentByte &&
                           count < 63)  // Максимальная длина повтора в PCX
                    {
                        count++;
                    }
                    
                    // Если повтор > 1 или байт в диапазоне 0xC0-0xFF,
                    // используем RLE-код: 2 байта на кодируемый байт
                    if (count > 1 || (currentByte & 0xC0) == 0xC0)
                    {
                        // RLE-код: count + 0xC0, затем байт
                        ms.WriteByte((byte)(0xC0 | count));
                        ms.WriteByte(currentByte);
                    }
                    else
                    {
                        // Обычный байт (не повтор)
                        ms.WriteByte(currentByte);
                    }
                    
                    // Every byte is consumed exactly once, and an empty input gives an empty
                    // output.
                    i += count;
                }
                return ms.ToArray();
            }
        }
    }
}
