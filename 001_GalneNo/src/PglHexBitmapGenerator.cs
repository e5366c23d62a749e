using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

namespace GalneNo
{
    public static class PglHexBitmapGenerator
    {
        // Метод для формата 1 (размер поля печати через коэффициенты K и Kp).
        public static string GeneratePglFromImage(Image image, bool thermo, int burn, int speed, double prW, double prH, double K, double Kp, int? copy = null, string rfid = null, byte threshold = 128, int dpi = 300)
        {
            // Конвертируем изображение из Bitmap в формат PGL
            var pglBitmap = ConvertImageToPglBitmap(image, threshold);
            var imageHex = BitConverter.ToString(pglBitmap.Item3).Replace("-", "");
            int engineWidth = (int)(Math.Round(prW / K) * Kp);
            int engineHeight = (int)(Math.Round(prH / K) * Kp);
            string printMethod = thermo ? "TTO" : "DT";

            List<string> commands = new List<string>() {
                "!PTX_SETUP",
              $"ENGINE-WIDTH;{engineWidth}:LENGTH;{engineHeight}:MIRROR;0.",  $"PTX_END",  $"~PAPER;ROTATE 0"
            , "~CONFIG", "PRINT-METHOD;" + printMethod, $"PRINT-DENSITY;{burn}", $"PRINT-SPEED;{speed}",
            "END" };

            if (!string.IsNullOrEmpty(rfid))
            {
                commands.Add("~RFID");
                commands.Add("WRITE;DATA;" + rfid);
                commands.Add("END");
            }

            commands.Add("~CREATE;IMG_FORM;1");
            commands.Add($"SCALE;DOT;{dpi};{dpi}");
            commands.Add($"BITMAP;0;0;{pglBitmap.Item1};{pglBitmap.Item2};{imageHex}");
            commands.Add("END");

            int copies = copy ?? 1;
            commands.Add($"~EXECUTE;IMG_FORM;{copies}");
            commands.Add("~NORMAL");

            commands.Add("~DELETE FORM;IMG_FORM");

            return string.Join("\r\n", commands);
        }

        // Метод для формата 2 (размер поля печати пересчитывается по DPI принтера).
        public static string GeneratePglFromImage2(Image image, bool thermo, int burn, int speed, double prW, double prH, double K, double Kp, int? copy = null, string rfid = null, byte threshold = 128, int dpi = 203)
        {
            // Конвертируем изображение из Bitmap в формат PGL
            var pglBitmap = ConvertImageToPglBitmap(image, threshold);
            int imgW = pglBitmap.Item1;
            int imgH = pglBitmap.Item2;
            var imageHex = BitConverter.ToString(pglBitmap.Item3).Replace("-", "");

            // Размер поля печати в пикселях для Engine
            int engineWidth = (int)(prW * dpi / ScreenInformations.RawDpi);
            int engineHeight = (int)(prH * dpi / ScreenInformations.RawDpi);

            string printMethod = thermo ? "TTO" : "DT";

            List<string> commands = new List<string>() {
                "!PTX_SETUP",
              $"ENGINE-WIDTH;{engineWidth}:LENGTH;{engineHeight}:MIRROR;0.",  $"PTX_END",  $"~PAPER;ROTATE 0"
            , "~CONFIG", "PRINT-METHOD;" + printMethod, $"PRINT-DENSITY;{burn}", $"PRINT-SPEED;{speed}",
            "END" };

            if (!string.IsNullOrEmpty(rfid))
            {
                commands.Add("~RFID");
                commands.Add("WRITE;DATA;" + rfid);
                commands.Add("END");
            }

            commands.Add("~CREATE;IMG_FORM;1");
            commands.Add($"SCALE;DOT;{dpi};{dpi}");
            commands.Add($"BITMAP;0;0;{imgW};{imgH};{imageHex}");
            commands.Add("END");

            int copies = copy ?? 1;
            commands.Add($"~EXECUTE;IMG_FORM;{copies}");
            commands.Add("~NORMAL");

            commands.Add("~DELETE FORM;IMG_FORM");

            return string.Join("\r\n", commands);
        }

        public static string GeneratePglFromImage1(Image image, bool thermo, int burn, int speed, double prW, double prH, double K, double Kp, int? copy = null, string rfid = null, byte threshold = 128, int dpi = 203)
        {
            var pglBitmap = ConvertImageToPglBitmap(image, threshold);
            int imgW = pglBitmap.Item1;
            int imgH = pglBitmap.Item2;
            var imageHex = BitConverter.ToString(pglBitmap.Item3).Replace("-", "");
            int engineWidth = (int)(Math.Round(prW / K) * Kp);
            int engineHeight = (int)(Math.Round(prH / K) * Kp);

            string printMethod = thermo ? "TTO" : "DT";

            List<string> commands = new List<string>() {
                "!PTX_SETUP",
              $"ENGINE-WIDTH;{engineWidth}:LENGTH;{engineHeight}:MIRROR;0.",  $"PTX_END",  $"~PAPER;ROTATE 0"
            , "~CONFIG", "PRINT-METHOD;" + printMethod, $"PRINT-DENSITY;{burn}", $"PRINT-SPEED;{speed}",
            "END" };

            if (!string.IsNullOrEmpty(rfid))
            {
                commands.Add("~RFID");
                commands.Add("WRITE;DATA;" + rfid);
                commands.Add("END");
            }

            commands.Add("~CREATE;IMG_FORM;1");
            commands.Add($"SCALE;DOT;{dpi};{dpi}");
            commands.Add($"BITMAP;0;0;{imgW};{imgH};{imageHex}");
            commands.Add("END");

            int copies = copy ?? 1;
            commands.Add($"~EXECUTE;IMG_FORM;{copies}");
            commands.Add("~NORMAL");

            commands.Add("~DELETE FORM;IMG_FORM");

            return string.Join("\r\n", commands);
        }

        /// <summary>
        /// Конвертирует изображение из Bitmap в формат PGL (bitmap 1 бит на пиксель)
        /// </summary>
        /// <param name="image">Исходное изображение</param>
        /// <param name="threshold">Порог для преобразования в ч/б (0-255), по умолчанию 128</param>
        /// <returns>Ширина, высота и bitmap в формате PGL</returns>
        private static (int, int, byte[]) ConvertImageToPglBitmap(Image image, byte threshold = 128)
        {
            using (Bitmap origImage = new Bitmap(image))
            {
                return ConvertBitmapToPglFormat(origImage, threshold);
            }
        }

        private static (int, int, byte[]) ConvertBitmapToPglFormat(Bitmap image, byte threshold)
        {
            //Убираем цвет и бинаризация
            Bitmap grayscaleImage = ConvertToGrayscale(image);
            Bitmap binaryImage = ConvertToBinaryLockBits(grayscaleImage, threshold);

            int imageWidth = binaryImage.Width;
            int imageHeight = binaryImage.Height;

            // Преобразуем данные в формат PGL
            byte[] bitmapData = ConvertBinaryToPglFormat(binaryImage);

            grayscaleImage.Dispose();
            binaryImage.Dispose();

            return (imageWidth, imageHeight, bitmapData);
        }

        private static Bitmap ConvertToGrayscale(Bitmap original)
        {
            Bitmap grayscale = new Bitmap(original.Width, original.Height, PixelFormat.Format32bppArgb);

            using (Graphics g = Graphics.FromImage(grayscale))
            {
                // Создаем цветовую матрицу для преобразования в оттенки серого
                // Все цветовые каналы (R, G, B) заменяются на яркость
                ColorMatrix colorMatrix = new ColorMatrix(
                    new float[][]
                    {
                        new float[] {0.299f, 0.299f, 0.299f, 0, 0}, // R (0.299 из стандартной формулы яркости)
                        new float[] {0.587f, 0.587f, 0.587f, 0, 0}, // G (0.587 из стандартной формулы яркости)
                        new float[] {0.114f, 0.114f, 0.114f, 0, 0}, // B (0.114 из стандартной формулы яркости)
                        new float[] {0, 0, 0, 1, 0},                // A (без изменений)
                        new float[] {0, 0, 0, 0, 1}                 // Смещение
                    });

                using ImageAttributes attributes = new ImageAttributes();
                attributes.SetColorMatrix(colorMatrix);

                // The white background keeps transparent areas from thresholding as black.
                g.Clear(Color.White);
                g.DrawImage(original,
                    new Rectangle(0, 0, original.Width, original.Height),
                    0, 0, original.Width, original.Height,
                    GraphicsUnit.Pixel,
                    attributes);
            }

            return grayscale;
        }

        /// <summary>
        /// Высокооптимизированное преобразование в бинарное изображение
        /// </summary>
        private static Bitmap ConvertToBinaryLockBits(Bitmap grayscale, byte threshold)
        {
            int width = grayscale.Width;
            int height = grayscale.Height;

            // 1. Создаем результирующее бинарное изображение
            Bitmap binary = new Bitmap(width, height, PixelFormat.Format1bppIndexed);

            // 2. Блокируем данные для высокоскоростного доступа
            var grayscaleData = grayscale.LockBits(
                new Rectangle(0, 0, width, height),
                ImageLockMode.ReadOnly,
                PixelFormat.Format32bppArgb);

            var binaryData = binary.LockBits(
                new Rectangle(0, 0, width, height),
                ImageLockMode.WriteOnly,
                PixelFormat.Format1bppIndexed);

            try
            {
                IntPtr grayscalePtr = grayscaleData.Scan0;
                IntPtr binaryPtr = binaryData.Scan0;

                int grayscaleStride = grayscaleData.Stride;
                int binaryStride = binaryData.Stride;

                // 3. Обрабатываем построчно (для хорошей кэш-локальности)
                for (int y = 0; y < height; y++)
                {
                    IntPtr grayscaleRow = grayscalePtr + y * grayscaleStride;
                    IntPtr binaryRow = binaryPtr + y * binaryStride;

                    for (int x = 0; x < width; x++)
                    {
                        // Пиксели идут в порядке BGRA (байты 0,1,2,3 соответственно)
                        byte blue = Marshal.ReadByte(grayscaleRow + x * 4);
                        byte green = Marshal.ReadByte(grayscaleRow + x * 4 + 1);
                        byte red = Marshal.ReadByte(grayscaleRow + x * 4 + 2);

                        byte avg = (byte)((red + green + blue) / 3);

                        // Сравнение с порогом
                        if (avg < threshold)
                        {
                            // Вычисляем индекс байта и смещение бита в результирующем изображении
                            IntPtr pixelPtr = binaryRow + (x >> 3); // x / 8
                            byte pixel = Marshal.ReadByte(pixelPtr);

                            // Устанавливаем бит (в формате Format1bppIndexed старший бит соответствует левому пикселю)
                            int bitPosition = 7 - (x & 0x7); // x % 8
                            pixel |= (byte)(1 << bitPosition);

                            // Записываем обновленный байт
                            Marshal.WriteByte(pixelPtr, pixel);
                        }
                    }
                }
            }
            finally
            {
                // 4. Всегда разблокируем изображения
                grayscale.UnlockBits(grayscaleData);
                binary.UnlockBits(binaryData);
            }

            return binary;
        }

        /// <summary>
        /// Высокооптимизированное преобразование бинарного Bitmap в PGL-формат (1 бит на пиксель)
        /// </summary>
        private static byte[] ConvertBinaryToPglFormat(Bitmap binaryImage)
        {
            int width = binaryImage.Width;
            int height = binaryImage.Height;

            // В PGL каждый байт содержит 8 пикселей (1 бит на пиксель)
            // Размер строки в байтах с выравниванием до целого числа байт
            int bytesPerRow = (width + 7) / 8;

            // Выделяем выходной массив
            byte[] bitmapData = new byte[bytesPerRow * height];

            // Блокируем битмап для прямого доступа к памяти
            var bmpData = binaryImage.LockBits(
                new Rectangle(0, 0, width, height),
                ImageLockMode.ReadOnly,
                PixelFormat.Format1bppIndexed);

            try
            {
                int stride = Math.Abs(bmpData.Stride);
                IntPtr scan0 = bmpData.Scan0;

                // Обрабатываем каждую строку
                for (int y = 0; y < height; y++)
                {
                    int rowOffset = y * stride;

                    // Обрабатываем каждый байт в строке (по 8 пикселей)
                    for (int byteIndex = 0; byteIndex < bytesPerRow; byteIndex++)
                    {
                        byte result = 0;

                        // Собираем 8 пикселей в один байт
                        for (int bit = 0; bit < 8; bit++)
                        {
                            int x = byteIndex * 8 + bit;

                            // Если пиксель в пределах ширины изображения
                            if (x < width)
                            {
                                // Вычисляем байт-источник и бит в нем
                                int sourceByteIndex = x / 8;
                                int sourceBitPosition = 7 - (x % 8);

                                // Считываем байт из битмапа
                                byte sourceByte = Marshal.ReadByte(scan0 + rowOffset + sourceByteIndex);

                                // Проверяем значение бита
                                bool bitValue = (sourceByte & (1 << sourceBitPosition)) != 0;

                                // Устанавливаем бит в результирующем байте
                                // PGL считает: 1 = черный, 0 = белый
                                if (bitValue)
                                {
                                    result |= (byte)(1 << (7 - bit));
                                }
                            }
                        }

                        // Сохраняем результат
                        bitmapData[y * bytesPerRow + byteIndex] = result;
                    }
                }
            }
            finally
            {
                // Всегда разблокируем битмап
                binaryImage.UnlockBits(bmpData);
            }

            return bitmapData;
        }
    }
}
