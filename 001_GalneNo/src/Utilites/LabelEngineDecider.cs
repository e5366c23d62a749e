using c_reader;

namespace GalneNo.Utilites
{
    /// <summary>Decides the printer language of a printer from its name.</summary>
    public static class LabelEngineDecider
    {
        /// <summary>
        /// Looks the name up by model (WpfUtils.LanguagesByModel), then by maker (WpfUtils.LanguagesByMaker), and takes
        /// the default language (WpfUtils.DefaultLanguage) when neither matches.
        /// </summary>
        public static void RefreshPrinter(string printerName)
        {
            if (!PreviewElement.PrinterLang(printerName, WpfUtils.LanguagesByModel, 1)
                && !PreviewElement.PrinterLang(printerName, WpfUtils.LanguagesByMaker, 0))
                WpfUtils.SetBoolLang(WpfUtils.DefaultLanguage);
        }
    }
}
