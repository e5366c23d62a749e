using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace GalneNo
{
    /// <summary>
    /// Альтернативный генератор PGL
    /// </summary>
    public static class PglUncompressedPcxGenerator
    {
        /// <summary>
        /// Генерирует PGL-документ из изображения
        /// </summary>
        public static string GeneratePglFromImage(Image image, bool thermo, int burn, int speed, double prW, double prH, double K, double Kp, int? copy = null, string? rfid = null, byte threshold = 128, int dpi = 300)
        {
            // Конвертируем изображение в PCX формат
            byte[] pcxData = ConvertImageToPcx(image, threshold);
            
            // Рассчитываем размер
            double actualWidth = prW / K;
            // A K of zero produces infinity here, and the int casts below then give an undefined
            // value.
            double actualHeight = prH / K;
            
            // Конвертируем размер из мм в единицы печати
            int logoWidth = (int)((actualWidth / 25.4) * 1000); // Примерное соответствие
            // The same millimetre sizes are given in thousandths of an inch: 100 mm is 3937.
            int logoHeight = (int)((actualHeight / 25.4) * 1000);
            
            // Создаем список команд
            var commands = new List<string>
            {
                "!PTX_SETUP",
                $"ENGINE-WIDTH;{logoWidth}:LENGTH;{logoHeight}:MIRROR;0.",
                "PTX_END"
            };
            
            // Если есть RFID
            if (!string.IsNullOrEmpty(rfid))
            {
                commands.Add("~RFID");
                commands.Add("WRITE;DATA;" + rfid);
                commands.Add("END");
            }
            
            // Вставляем PCX как логотип
            commands.Add("~LOGO;IMG_LOGO;PCX");
            
            // Для передачи PCX данных используем простую строку в формате, который может быть интерпретирован
            string pcxString = System.Text.Encoding.GetEncoding("windows-1251").GetString(pcxData);
            
            // The PCX data and the RASTEREND are joined onto one entry, with no separator between
            // them.
            commands.Add(pcxString + "~RASTEREND");
            commands.Add("END");
            
            // Создаем форму и размещаем логотип
            commands.Add("~CREATE;IMG_FORM;1");
            commands.Add($"SCALE;DOT;{dpi};{dpi}");
            commands.Add("ISET;'UTF8'");
            commands.Add("LOGO");
            commands.Add("0;0;IMG_LOGO");
            commands.Add("STOP");
            commands.Add("END");
            
            // Выполняем печать
            int printCopy = copy ?? 1;
            commands.Add($"~EXECUTE;IMG_FORM;{printCopy}");
            commands.Add(""); // Пустая строка для разделения
            commands.Add("~NORMAL");
            commands.Add("~DELETE FORM;IMG_FORM");
            commands.Add("~DELETE LOGO;IMG_LOGO");
            
            return string.Join("\r\n", commands);
        }
        
        // Метод для конвертации изображения в PCX формат
        private static byte[] ConvertImageToPcx(Image image, byte threshold)
        {
            using (Bitmap originalBitmap = new Bitmap(image))
            {
                // Конвертируем в черно-белое изображение
                using (Bitmap binaryBitmap = ConvertToBinaryBitmap(originalBitmap, threshold))
                {
                    // Конвертируем в PCX формат (без сжатия)
                    byte[] pcxData = CreatePcxImage(binaryBitmap);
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
        
        // Метод для создания PCX файла (без сжатия)
        private static byte[] CreatePcxImage(Bitmap bitmap)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Заголовок PCX (128 байт)
                byte[] header = new byte[128];
                
                // Устанавливаем значения заголовка PCX
                header[0] = 0x0A; // Manufacturer (Zsoft .pcx file)
                header[1] = 0x05; // Version 5
                // The rows below are written unencoded, so the header says 0, not 1 (RLE).
                header[2] = 0x00; // Encoding (0 = none, 1 = RLE)
                header[3] = 0x01; // Bits per pixel
                
                // Размеры изображения (ширина-1, высота-1)
                header[8] = (byte)(bitmap.Width - 1);  // Xmax low
                // The explicit bytes give Xmax, low byte first. For example, width 1181 gives
                // 1180, which is 0x9C, 0x04.
                header[9] = (byte)((bitmap.Width - 1) >> 8);  // Xmax high
                header[10] = (byte)(bitmap.Height - 1);  // Ymax low
                header[11] = (byte)((bitmap.Height - 1) >> 8);  // Ymax high
                
                // DPI (стандартное значение 300)
                header[12] = 0x2C; // Hdpi (low)
                header[13] = 0x01; // Hdpi (high)
                header[14] = 0x2C; // Vdpi (low)
                // The resolution is fixed regardless of the dpi argument passed to
                // GeneratePglFromImage.
                header[15] = 0x01; // Vdpi (high)
                
                // Прочие поля заголовка
                header[65] = 0x01; // Number of color planes (1 = monochrome)
                header[66] = (byte)((bitmap.Width + 7) / 8 & 0xFF);  // Bytes per line (low)
                // This field holds the byte count of each row below, (Width + 7) / 8.
                header[67] = (byte)((bitmap.Width + 7) / 8 >> 8 & 0xFF);  // Bytes per line (high)
                header[68] = (byte)(bitmap.Height & 0xFF);  // Image height (low)
                header[69] = (byte)((bitmap.Height >> 8) & 0xFF);  // Image height (high)
                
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
                        
                        // Записываем строку
                        ms.Write(rowData, 0, bytesPerRow);
                    }
                }
                finally
                {
                    bitmap.UnlockBits(bitmapData);
                }
                
                return ms.ToArray();
            }
        }
    }
}
