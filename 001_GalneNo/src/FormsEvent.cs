using System;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Management;

namespace GalneNo
{
    /// <summary>
    /// Содержит различные статические методы.
    /// </summary>
    public static class FormsEvent
    {
        // метод GetDPI предназначен для получения значения разрешения экрана в точках на дюйм (DPI) монитора.
        public static Boolean GetDPI(DpiType dpiType, out uint dpiX, out uint dpiY)
        {
            using (var mc = new ManagementClass("Win32_DesktopMonitor"))
            {
                using (var moc = mc.GetInstances())
                {
                    int PixelsPerXLogicalInch = 0;
                    int PixelsPerYLogicalInch = 0;
                    // Each monitor overwrites the previous values, so the last one enumerated is
                    // reported.
                    foreach (var o in moc)
                    {
                        var item = (ManagementObject)o;

                        PixelsPerXLogicalInch = int.Parse(item.Properties["PixelsPerXLogicalInch"].Value.ToString());
                        PixelsPerYLogicalInch = int.Parse(item.Properties["PixelsPerYLogicalInch"].Value.ToString());
                    }
                    // With no monitor instances, both outputs stay 0.
                    dpiX = (uint)PixelsPerXLogicalInch;
                    dpiY = (uint)PixelsPerYLogicalInch;
                    return true;
                }
            }
        }

        #region Метод конвертирования величин
        /// <summary>
        /// Конвертирует пиксели в сантиметры.
        /// </summary>
        /// <param name="px">Величина в пикселях, которую нужно преобразовать.</param>
        /// <returns>Величина в сантиметрах.</returns>
        public static Double Convertir_PxToCm(Double px)
        {

            // Uses a fixed 96 px per inch, not the value from GetDPI. That gives 96 / 2.54 ≈ 37.8
            // px per cm, so 378 px → 10 cm.
            return px / (96 / 2.54);
        }

        /// <summary>
        /// Конвертирует пиксели в дюймы.
        /// </summary>
        /// <param name="px">Величина в пикселях, которую необходимо преобразовать.</param>
        /// <returns>Величина в дюймах.</returns>
        public static Double Convertir_PxToIn(Double px)
        {

            return px / 96;

        }

        /// <summary>
        /// Конвертирует пиксели в точки.
        /// </summary>
        /// <param name="px">Величина в пикселях, которую нужно преобразовать.</param>
        /// <returns>Величина в точках.</returns>
        public static Double Convertir_PxToPt(Double px)
        {
            // 96 px per inch over 72 pt per inch gives 4/3 px per point, so 12 px → 9 pt.
            return px / 1.33333333333333;
        }

        /// <summary>
        /// Конвертирует сантиметры в пиксели.
        /// </summary>
        /// <param name="cm">Величина в сантиметрах, которую нужно преобразовать.</param>
        /// <returns>Величина в пикселях.</returns>
        public static Double Convertir_CmToPx(Double cm)
        {
            // 0.0264583 cm per pixel is 2.54 / 96, so 1 cm → about 37.8 px.
            return cm / 0.0264583333333333;

        }

        /// <summary>
        /// Конвертирует см в дюймы.
        /// </summary>
        /// <param name="cm">Величина в сантиметрах, которую нужно преобразовать.</param>
        /// <returns>Величина в дюймах.</returns>
        public static Double Convertir_CmToIn(Double cm)
        {

            return cm / 2.54;


        }

        /// <summary>
        /// Конвертирует см в точки.
        /// </summary>
        /// <param name="cm">Величина в сантиметрах, которую нужно преобразовать.</param>
        /// <returns>Величина в точках.</returns>
        public static Double Convertir_CmToPt(Double cm)
        {
            // 0.0352778 cm per point is 2.54 / 72, so 1 cm → about 28.35 pt.
            return cm / 0.035277778;
        }

        /// <summary>
        /// Конвертирует дюймы в пиксели.
        /// </summary>
        /// <param name="inches">Величина в дюймах, которую нужно преобразовать.</param>
        /// <returns>Величина в пикселях.</returns>
        public static Double Convertir_InToPx(Double inches)
        {
            // Dividing by 1/96 multiplies by 96, so 1 in → 96 px.
            return inches / 0.0104166666666667;
        }

        /// <summary>
        /// Конвертирует дюймы в сантиметры.
        /// </summary>
        /// <param name="inches">Величина в дюймах, которую нужно преобразовать.</param>
        /// <returns>Величина в сантиметрах.</returns>
        public static Double Convertir_InToCm(Double inches)
        {
            // Dividing by 1/2.54 multiplies by 2.54, so 1 in → 2.54 cm.
            return inches / 0.3937007874015748;
        }

        /// <summary>
        /// Конвертирует дюймы в точки.
        /// </summary>
        /// <param name="inches">Величина в дюймах, которую нужно преобразовать.</param>
        /// <returns>Величина в точках.</returns>
        public static Double Convertir_InToPt(Double inches)
        {

            // Dividing by 1/72 multiplies by 72, so 1 in → 72 pt.
            return inches / 0.013888888888889;


        }

        /// <summary>
        /// Конвертирует точки в пиксели.
        /// </summary>
        /// <param name="pt">Величина в точках, которую нужно преобразовать.</param>
        /// <returns>Величина в пикселях.</returns>
        public static Double Convertir_PtToPx(Double pt)
        {
            // One pixel is 0.75 pt at 96 px per inch, so 9 pt → 12 px.
            return pt / 0.75;
        }

        /// <summary>
        /// Конвертирует точки в сантиметры.
        /// </summary>
        /// <param name="pt">Величина в точках, которую нужно преобразовать.</param>
        /// <returns>Величина в сантиметрах.</returns>
        public static Double Convertir_PtToCm(Double pt)
        {

            // 72 / 2.54 ≈ 28.35 points per cm, so 28.35 pt → 1 cm.
            return pt / 28.346456693;
        }

        /// <summary>
        /// Конвертирует точки в дюймы.
        /// </summary>
        /// <param name="pt">Величина в точках, которую нужно преобразовать.</param>
        /// <returns>Величина в дюймах.</returns>
        public static Double Convertir_PtToIn(Double pt)
        {
            return pt / 72;
        }
        #endregion

    }
}
