using System.Collections.Generic;

namespace GalneNo
{
    public static partial class WpfUtils
    {
        /// <summary>Print request of the local HTTP print server: {"tickets":[{"fields":{...},"copy":n}]}.</summary>
        public class JsonServerMsg
        {
            public List<ticket> tickets { get; set; } = new List<ticket>();
        }

        /// <summary>Sets the printer-language flags of the document model to one language (zpl, tspl, epl, slcs, pgl).</summary>
        public static void SetBoolLang(string lang)
        {
            c_reader.PreviewElement.zpl = lang == "zpl";
            c_reader.PreviewElement.tspl = lang == "tspl";
            c_reader.PreviewElement.epl = lang == "epl";
            c_reader.PreviewElement.slcs = lang == "slcs";
            c_reader.PreviewElement.pgl = lang == "pgl";
        }
    }
}
