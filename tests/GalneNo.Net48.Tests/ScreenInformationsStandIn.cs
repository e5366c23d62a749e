namespace GalneNo
{
    /// <summary>Stand-in for 001's ScreenInformations (it reads the monitor through WMI and WPF), so PglHexBitmapGenerator compiles here.</summary>
    public static class ScreenInformations
    {
        public static uint RawDpi => 96;
    }
}
