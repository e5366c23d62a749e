using c_reader;

namespace GalneNo.Utilites
{
    /// <summary>Decides the printer language of a printer from its name.</summary>
    public static class LabelEngineDecider
    {
        /// <summary>
        /// Looks the name up by model (WpfUtils.Plangs), then by maker (WpfUtils.Pprod), and takes
        /// the default language (WpfUtils.Pdef) when neither matches.
        /// </summary>
        public static void RefreshPrinter(string printerName)
        {
            if (!PreviewElement.PrinterLang(printerName, WpfUtils.Plangs, 1)
                && !PreviewElement.PrinterLang(printerName, WpfUtils.Pprod, 0))
                WpfUtils.SetBoolLang(WpfUtils.Pdef);
        }
    }
}
