using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace GalneNo
{
    /// <summary>
    /// Unlike PglGenerator, this class does not scale the image and does not pad rows to an even
    /// length.
    /// </summary>
    public static class PglEscapedPcxGenerator
    {
        // основная функция
        public static string GeneratePglFromImage(Image image, bool thermo, int burn, int speed, double prW, double prH, double K, double Kp, int? copy = null, string? rfid = null, byte threshold = 128, int dpi = 300)
        {
            // Конвертируем изображение в PCX формат
            byte[] pcxData = ConvertImageToPcx(image, threshold, dpi);
            
            // Рассчитываем размеры
            double actualWidth = prW / K;
            // A K of zero produces infinity here, and the int casts below then give an undefined
            // value.
            double actualHeight = prH / K;
            
            // Конвертируем размеры из мм в единицы печати
            int logoWidth = (int)((actualWidth / 25.4) * 1000); // Примерное соответствие
            int logoHeight = (int)((actualHeight / 25.4) * 1000);
            
            // Определяем режим печати
            string printMethod = thermo ? "TTO" : "DT";
            
            // Создаем список команд
            var commands = new List<string>
            {
                "!PTX_SETUP",
                $"ENGINE-WIDTH;{logoWidth}:LENGTH;{logoHeight}:MIRROR;0.",
                "PTX_END",
                $"~PAPER;ROTATE 0;INTENSITY {burn};SPEED IPS {speed}",
                "~CONFIG",
                $"PRINT-METHOD;{printMethod}",
                "END"
            };
            
            // Если есть RFID
            if (!string.IsNullOrEmpty(rfid))
            {
                commands.Add("~RFID");
                commands.Add("WRITE;DATA;" + rfid);
                commands.Add("END");
            }
            
            // Создаем PCX логотип в формате PGL
            var pcxDefinition = new StringBuilder();
            pcxDefinition.AppendLine("~LOGO;IMG_LOGO;PCX");
            
            var pcxBase64 = Convert.ToBase64String(pcxData);
            // pcxBase64 is computed but is never placed into the job.
            commands.Add($"~IGON");
            
            // Вместо BASE64 добавляем экранированные данные
            pcxDefinition.Append(ConvertPcxToEscapedString(pcxData));
            pcxDefinition.AppendLine("~RASTEREND");
            pcxDefinition.AppendLine("END");
            
            // The logo block is added as one entry that already has its own line breaks, so Join
            // adds only the separator after it.
            commands.Add(pcxDefinition.ToString());
            
            // Создаем форму для печати
            commands.Add("~CREATE;IMG_FORM;1");
            commands.Add($"SCALE;DOT;{dpi};{dpi}");
            // ISET selects the character set for the form that follows.
            commands.Add("ISET;'UTF8'");
            commands.Add("LOGO");
            commands.Add("0;0;IMG_LOGO");
            commands.Add("STOP");
            commands.Add("END");
            
            // Выполняем печать
            int printCopy = copy ?? 1;
            commands.Add($"~EXECUTE;IMG_FORM;{printCopy}");
            // The empty entry yields a blank CRLF line between the execute and normal commands.
            commands.Add(""); // Пустая строка для разделения
            commands.Add("~NORMAL");
            commands.Add("~DELETE FORM;IMG_FORM");
            commands.Add("~DELETE LOGO;IMG_LOGO");
            
            // The result has no trailing CRLF after the last delete.
            return string.Join("\r\n", commands);
        }
        
        // Метод для конвертации изображения в PCX формат
        private static byte[] ConvertImageToPcx(Image image, byte threshold, int dpi)
        {
            using (Bitmap originalBitmap = new Bitmap(image))
            {
                // Конвертируем в черно-белое изображение
                using (Bitmap binaryBitmap = ConvertToBinaryBitmap(originalBitmap, threshold))
                {
                    // Конвертируем в PCX формат с использованием RLE-сжатия
                    byte[] pcxData = CreatePcxWithRle(binaryBitmap, dpi);
                    return pcxData;
                }
            }
        }
        
        // Метод для конвертации изображения в 1-битный формат
        private static Bitmap ConvertToBinaryBitmap(Bitmap image, byte threshold)
        {
            // Создаем 32-битную версию для обработки
            Bitmap grayBitmap = ConvertToGrayscale(image);
            
            // Создаем 1-битный результат
            Bitmap binaryBitmap = new Bitmap(grayBitmap.Width, grayBitmap.Height, PixelFormat.Format1bppIndexed);
            
            BitmapData grayData = grayBitmap.LockBits(new Rectangle(0, 0, grayBitmap.Width, grayBitmap.Height), 
                                                     ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            BitmapData binaryData = binaryBitmap.LockBits(new Rectangle(0, 0, binaryBitmap.Width, binaryBitmap.Height), 
                                                         ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);
            
            try
            {
                // Используем прямое копирование в память
                IntPtr grayPtr = grayData.Scan0;
                IntPtr binaryPtr = binaryData.Scan0;
                
                for (int y = 0; y < grayBitmap.Height; y++)
                {
                    // Считываем строки
                    IntPtr srcRow = grayPtr + (y * grayData.Stride);
                    IntPtr dstRow = binaryPtr + (y * binaryData.Stride);
                    
                    for (int x = 0; x < grayBitmap.Width; x++)
                    {
                        // Чтение пикселя из 32bpp (каждый пиксель = 4 байта)
                        IntPtr pixelPtr = srcRow + (x * 4);
                        
                        byte b = Marshal.ReadByte(pixelPtr);           // Blue
                        byte g = Marshal.ReadByte(pixelPtr + 1);       // Green
                        byte r = Marshal.ReadByte(pixelPtr + 2);       // Red
                        
                        // Определяем яркость: если темнее порога - печатаем точку (черный)
                        int grayValue = (r + g + b) / 3;
                        
                        if (grayValue < threshold)
                        {
                            // Устанавливаем бит = 1 (черный пиксель)
                            int byteOffset = x / 8;
                            // The leftmost pixel is in the high bit: x = 0 is bit 7 of byte 0.
                            int bitOffset = 7 - (x % 8); // Big-endian
                            
                            IntPtr destByte = dstRow + byteOffset;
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
                grayBitmap.Dispose();
            }
            
            return binaryBitmap;
        }
        
        // Метод для конвертации изображения в серый формат
        private static Bitmap ConvertToGrayscale(Bitmap original)
        {
            // Создаем 32-битную копию
            Bitmap grayBitmap = new Bitmap(original.Width, original.Height, PixelFormat.Format32bppArgb);
            
            using (Graphics g = Graphics.FromImage(grayBitmap))
            {
                // Применяем серые масштабы: R = 0.299 * R + 0.587 * G + 0.114 * B
                ColorMatrix colorMatrix = new ColorMatrix(new float[][]
                {
                    new float[] { 0.299f, 0.299f, 0.299f, 0, 0 },
                    new float[] { 0.587f, 0.587f, 0.587f, 0, 0 },
                    new float[] { 0.114f, 0.114f, 0.114f, 0, 0 },
                    new float[] { 0, 0, 0, 1, 0 },
                    new float[] { 0, 0, 0, 0, 1 }
                });
                
                using ImageAttributes attributes = new ImageAttributes();
                attributes.SetColorMatrix(colorMatrix);
                
                // The white background keeps transparent areas from thresholding as black.
                g.Clear(Color.White);
                g.DrawImage(original, new Rectangle(0, 0, original.Width, original.Height), 
                           0, 0, original.Width, original.Height, 
                           GraphicsUnit.Pixel, attributes);
            }
            
            return grayBitmap;
        }
        
        // Метод для создания PCX файла с RLE-сжатием
        private static byte[] CreatePcxWithRle(Bitmap bitmap, int dpi)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Заголовок (128 байт)
                byte[] header = new byte[128];
                header[0] = 0x0A; // Manufacturer (Zsoft .pcx file)
                header[1] = 0x05; // Version 5
                header[2] = 0x01; // Run-length encoding (RLE) (1 = RLE)
                header[3] = 0x01; // Bits per pixel
                
                // Размеры изображения (ширина-1, высота-1)
                ushort xMax = (ushort)(bitmap.Width - 1);
                ushort yMax = (ushort)(bitmap.Height - 1);
                
                header[4] = 0x00; // Xmin low byte
                header[5] = 0x00; // Xmin high byte
                header[6] = 0x00; // Ymin low byte
                header[7] = 0x00; // Ymin high byte
                header[8] = (byte)(xMax & 0xFF); // Xmax low byte
                header[9] = (byte)((xMax >> 8) & 0xFF); // Xmax high byte
                header[10] = (byte)(yMax & 0xFF); // Ymax low byte
                header[11] = (byte)((yMax >> 8) & 0xFF); // Ymax high byte
                
                // DPI (точки на дюйм)
                header[12] = (byte)(dpi & 0xFF); // Hdpi low byte
                header[13] = (byte)((dpi >> 8) & 0xFF); // Hdpi high byte
                header[14] = (byte)(dpi & 0xFF); // Vdpi low byte
                header[15] = (byte)((dpi >> 8) & 0xFF); // Vdpi high byte
                
                header[16] = 0x00;
                header[17] = 0x00;
                
                header[65] = 0x01; // Number of color planes (1 = monochrome)
                // Bytes per line is the unpadded row length: width 1181 gives 148, and width 1169
                // gives 147.
                header[66] = (byte)((bitmap.Width + 7) / 8 & 0xFF); // Bytes per line (low byte)
                header[67] = (byte)((bitmap.Width + 7) / 8 >> 8 & 0xFF); // Bytes per line (high byte)
                header[68] = (byte)(bitmap.Height & 0xFF); // Image height (low byte)
                header[69] = (byte)(bitmap.Height >> 8 & 0xFF); // Image height (high byte)
                
                // Записываем заголовок
                ms.Write(header, 0, 128);
                
                // Конвертируем изображение в формат, подходящий для PCX
                var bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), 
                                               ImageLockMode.ReadOnly, PixelFormat.Format1bppIndexed);
                
                try
                {
                    // Обработка данных для PCX формата
                    int bytesPerRow = (bitmap.Width + 7) / 8; // Количество байт на строку
                    byte[] rowData = new byte[bytesPerRow];
                    
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        // Копируем строку данных
                        System.Runtime.InteropServices.Marshal.Copy(
                            bitmapData.Scan0 + y * bitmapData.Stride, rowData, 0, bytesPerRow);
                        
                        // Применяем RLE сжатие
                        byte[] encodedRow = RleEncode(rowData);
                        ms.Write(encodedRow, 0, encodedRow.Length);
                    }
                }
                finally
                {
                    bitmap.UnlockBits(bitmapData);
                }
                
                return ms.ToArray();
            }
        }
        
        // Метод RLE сжатия для PCX формата
        private static byte[] RleEncode(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                int i = 0;
                while (i < data.Length)
                {
                    byte currentByte = data[i];
                    int count = 1;
                    
                    // Считаем количество повторяющихся байтов
                    while (i + count < data.Length && 
                           data[i + count] == currentByte && 
                           count < 63) // Максимальное значение в PCX: 0x3F (63)
                    {
                        count++;
                    }
                    
                    // A single byte whose top two bits are set must be written as a run of 1, or
                    // it would be read as a count.
                    if (count > 1 || (currentByte & 0xC0) == 0xC0) // Если повтор или начинается с 0xC0
                    {
                        // RLE код: count + 0xC0, затем байт
                        ms.WriteByte((byte)(0xC0 | count));
                        ms.WriteByte(currentByte);
                    }
                    else
                    {
                        // RLE не нужен, записываем байт как есть
                        ms.WriteByte(currentByte);
                    }
                    
                    i += count;
                }
                
                return ms.ToArray();
            }
        }
        
        // Метод конвертации PCX-байтов в экранированную строку
        private static string ConvertPcxToEscapedString(byte[] pcxData)
        {
            var result = new StringBuilder();
            
            // Конвертируем байты в строку, кодируя служебные символы
            foreach (byte b in pcxData)
            {
                // Every byte outside 0x20 to 0x7E, and the backslash, becomes a four-character \xHH
                // text escape. For example, 0x0A becomes the text \x0A and 0xC5 becomes \xC5.
                if (b == 0x1E || b == 0x1F)  // Служебные символы
                {
                    result.Append($"\\x{b:X2}");  // Экранируем служебные символы
                }
                else if (b == 0x0A || b == 0x0D)  // Конец строки
                {
                    result.Append($"\\x{b:X2}");
                }
                else if (b >= 0x20 && b <= 0x7E && b != 0x5C)  // Обычные печатаемые символы ASCII
                {
                    // Printable ASCII other than the backslash, which starts an escape, is passed
                    // through unchanged.
                    result.Append((char)b);
                }
                else
                {
                    result.Append($"\\x{b:X2}");  // Экранируем все остальное
                }
            }
            
            return result.ToString();
        }
        
        /// <summary>
        /// Генерирует PGL-документ из изображения с использованием графических примитивов
        /// </summary>
        public static string GeneratePglFromImagePrimitives(Image image, int dpi = 300)
        {
            // This path uses a fixed threshold of 128 and takes no copy count, RFID or setup.
            using (Bitmap bitmap = new Bitmap(image))
            {
                var commands = new List<string>
                {
                    "~CREATE;IMG_FORM;1",
                    $"SCALE;DOT;{dpi};{dpi}",
                    "ISET;'UTF8'"
                };
                
                // Создаем определение логотипа размером с изображение
                commands.Add($"LOGODEF;IMG_LOGO;{bitmap.Height};{bitmap.Width}"); // Высота, Ширина
                
                // Конвертируем изображение в 1-битный формат
                using Bitmap binaryBitmap = ConvertToBinaryBitmap(bitmap, 128);
                
                // Читаем данные из битмапа
                BitmapData bitmapData = binaryBitmap.LockBits(new Rectangle(0, 0, binaryBitmap.Width, binaryBitmap.Height),
                                                             ImageLockMode.ReadOnly, PixelFormat.Format1bppIndexed);
                
                try
                {
                    int bytesPerRow = (binaryBitmap.Width + 7) / 8;
                    byte[] rowData = new byte[bytesPerRow];
                    
                    for (int y = 0; y < binaryBitmap.Height; y++)
                    {
                        // Копируем строку данных
                        System.Runtime.InteropServices.Marshal.Copy(
                            bitmapData.Scan0 + y * bitmapData.Stride, rowData, 0, bytesPerRow);
                        
                        // Создаем список позиций, где есть черные точки (бит=1)
                        var blackPixels = new List<string>();
                        for (int x = 0; x < binaryBitmap.Width; x++)
                        {
                            int byteIndex = x / 8;
                            int bitIndex = 7 - (x % 8);
                            
                            // A set bit marks a dark pixel, with the leftmost pixel in the high
                            // bit.
                            if ((rowData[byteIndex] & (1 << bitIndex)) != 0)
                            {
                                // Координаты в PGL начинаются с 1
                                blackPixels.Add((x + 1).ToString());
                            }
                        }
                        
                        // Если есть черные пиксели в строке, добавляем их в LOGODEF
                        if (blackPixels.Any())
                        {
                            // Each line is the one-based row followed by the dark columns, e.g.
                            // "3;1;2;10".
                            commands.Add($"{y + 1};{string.Join(";", blackPixels)}");  // Y позиция с 1, потом X позиции
                        }
                    }
                }
                finally
                {
                    // binaryBitmap is unlocked here and disposed by its using declaration.
                    binaryBitmap.UnlockBits(bitmapData);
                }
                
                commands.Add("END");  // Заканчиваем определение логотипа
                
                // Размещаем логотип в начале координат
                commands.Add("LOGO");
                commands.Add("0;0;IMG_LOGO");
                commands.Add("STOP");
                commands.Add("END");  // Заканчиваем форму
                
                // Выполняем печать
                commands.Add("~EXECUTE;IMG_FORM;1");
                commands.Add(""); // Пустая строка для разделения
                commands.Add("~NORMAL");
                commands.Add("~DELETE FORM;IMG_FORM");
                commands.Add("~DELETE LOGO;IMG_LOGO");
                
                return string.Join("\r\n", commands);
            }
        }
    }
}
