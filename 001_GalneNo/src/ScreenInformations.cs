namespace GalneNo
{
    /// <summary>Which DPI of a monitor is asked for (effective, angular or raw).</summary>
    public enum DpiType
    {
        Effective = 0,
        Angular = 1,
        Raw = 2,
    }

    /// <summary>
    /// Screen resolution. RawDpi is the monitor's pixels per logical inch as Windows reports it,
    /// 96 when it can't be read.
    /// </summary>
    public class ScreenInformations
    {
        private static uint? rawDpi;

        public static uint RawDpi
        {
            get
            {
                if (rawDpi == null)
                {
                    uint dpi = 0;
                    try { FormsEvent.GetDPI(DpiType.Raw, out dpi, out _); }
                    catch (Exception ex) { Log.Write(ex); }
                    rawDpi = dpi > 0 ? dpi : 96;
                }
                return rawDpi.Value;
            }
        }
    }

    /// <summary>Moves of an element in the layer order (context menu of an element).</summary>
    public enum ElementLayerAction
    {
        BringToFront,
        MoveForward,
        MoveBackward,
        SendToBack,
    }
}
