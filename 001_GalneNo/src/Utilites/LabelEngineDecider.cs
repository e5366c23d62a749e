using c_reader;

namespace GalneNo.Utilites
{
    /// <summary>
    /// Decides which printer language (zpl, tspl, epl, slcs, pgl) builds the labels for a printer,
    /// from its name without the server part: the model list first, then the maker list, else the
    /// default language.
    /// </summary>
    public static class LabelEngineDecider
    {
        public static void RefreshPrinter(string printerName)
        {
            string name = (printerName ?? "").Split('\\')[^1];
            if (!PreviewElement.PrinterLang(name, WpfUtils.Plangs, 1) && !PreviewElement.PrinterLang(name, WpfUtils.Pprod, 0))
                WpfUtils.SetBoolLang(WpfUtils.Pdef);
        }
    }
}
