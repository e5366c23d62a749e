// Stand-in for DirectShowLib (not served) as PhotoCamera and the photo window use it: the capture
// graph objects and one stand-in camera device, "Test camera", whose sample grabber delivers
// 640 x 480 RGB24 frames (bottom-up) of a moving test pattern. No real camera is opened.
using System;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    public static class FilterCategory { public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86"); }
    public static class MediaType { public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00AA00389B71"); }
    public static class MediaSubType { public static readonly Guid RGB24 = new Guid("E436EB7D-524F-11CE-9F53-0020AF0BA770"); }
    public static class FormatType { public static readonly Guid VideoInfo = new Guid("05589F80-C356-11CE-BF01-00AA0055595A"); }
    public static class PinCategory { public static readonly Guid Capture = new Guid("FB6C4281-0353-11D1-905F-0000C0CC16BA"); }

    public class DsDevice : IDisposable
    {
        public string Name { get; }
        public object Mon { get; }
        private DsDevice(string name) { Name = name; Mon = this; }

        /// <summary>
        /// Always one device, "Test camera", for the video input category and none for any other,
        /// unlike DirectShowLib, which lists the installed devices; Mon is the device itself rather
        /// than a moniker.
        /// </summary>
        public static DsDevice[] GetDevicesOfCat(Guid category) =>
            category == FilterCategory.VideoInputDevice ? new[] { new DsDevice("Test camera") } : Array.Empty<DsDevice>();

        public void Dispose() { }
    }

    public static class DsError
    {
        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0) Marshal.ThrowExceptionForHR(hr);
        }
    }

    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        public Guid formatType;
        public IntPtr formatPtr;
    }

    public static class DsUtils
    {
        public static void FreeAMMediaType(AMMediaType mt)
        {
            if (mt?.formatPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(mt.formatPtr);
                mt.formatPtr = IntPtr.Zero;
            }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
    }

    /// <summary>
    /// Unlike DirectShowLib's VideoInfoHeader, this holds only the bitmap header, without the
    /// source and target rectangles, bit rate and frame time that come before it there.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VideoInfoHeader
    {
        public BitmapInfoHeader BmiHeader;
    }

    public interface IBaseFilter { }
    public interface IGraphBuilder { int AddFilter(IBaseFilter filter, string name); }
    public interface IFilterGraph2 : IGraphBuilder
    {
        int AddSourceFilterForMoniker(object moniker, object bindContext, string name, out IBaseFilter filter);
    }
    public interface IMediaControl { int Run(); int Stop(); }
    public interface ICaptureGraphBuilder2
    {
        int SetFiltergraph(IGraphBuilder graph);
        int RenderStream(Guid category, Guid type, object source, IBaseFilter compressor, IBaseFilter renderer);
    }
    public interface ISampleGrabber
    {
        int SetMediaType(AMMediaType type);
        int SetBufferSamples(bool buffer);
        int SetOneShot(bool oneShot);
        int GetConnectedMediaType(AMMediaType type);
        int GetCurrentBuffer(ref int size, IntPtr buffer);
    }

    public class FilterGraph : IFilterGraph2, IMediaControl
    {
        internal bool Running;
        public int AddFilter(IBaseFilter filter, string name)
        {
            if (filter is SampleGrabber grabber) grabber.Graph = this;
            return 0;
        }
        public int AddSourceFilterForMoniker(object moniker, object bindContext, string name, out IBaseFilter filter)
        {
            filter = moniker is DsDevice ? new CameraSource() : null;
            return filter == null ? unchecked((int)0x80004005) : 0;
        }
        public int Run() { Running = true; return 0; }
        public int Stop() { Running = false; return 0; }
    }

    public class CaptureGraphBuilder2 : ICaptureGraphBuilder2
    {
        public int SetFiltergraph(IGraphBuilder graph) => 0;
        /// <summary>
        /// Succeeds only for a camera source with a sample grabber as the compressor, ignoring
        /// category, type and renderer; DirectShowLib's builder connects the pins and may insert
        /// filters.
        /// </summary>
        public int RenderStream(Guid category, Guid type, object source, IBaseFilter compressor, IBaseFilter renderer) =>
            source is CameraSource && compressor is SampleGrabber ? 0 : unchecked((int)0x80004005);
    }

    internal class CameraSource : IBaseFilter { }
    public class NullRenderer : IBaseFilter { }

    public class SampleGrabber : ISampleGrabber, IBaseFilter
    {
        private const int Width = 640, Height = 480, Stride = Width * 3;
        internal FilterGraph Graph;

        public int SetMediaType(AMMediaType type) => type.subType == MediaSubType.RGB24 ? 0 : unchecked((int)0x80004005);
        /// <summary>
        /// Both flags are ignored here: every GetCurrentBuffer call while the graph runs draws a
        /// fresh frame.
        /// </summary>
        public int SetBufferSamples(bool buffer) => 0;
        public int SetOneShot(bool oneShot) => 0;

        public int GetConnectedMediaType(AMMediaType type)
        {
            type.majorType = MediaType.Video;
            type.subType = MediaSubType.RGB24;
            type.formatType = FormatType.VideoInfo;
            var header = new VideoInfoHeader
            {
                BmiHeader = new BitmapInfoHeader { Size = 40, Width = Width, Height = Height, Planes = 1, BitCount = 24 }
            };
            type.formatPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<VideoInfoHeader>());
            Marshal.StructureToPtr(header, type.formatPtr, false);
            return 0;
        }

        /// <summary>Size query with a null buffer; else the current frame: diagonal colour bands moving with time.</summary>
        public int GetCurrentBuffer(ref int size, IntPtr buffer)
        {
            if (Graph == null || !Graph.Running) return unchecked((int)0x80040209); // not running
            if (buffer == IntPtr.Zero)
            {
                size = Stride * Height;
                return 0;
            }
            if (size < Stride * Height) return unchecked((int)0x8007007A);
            int shift = (int)(Environment.TickCount64 / 20 % 256);
            var row = new byte[Stride];
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    int v = (x + y + shift) & 0xFF;
                    row[x * 3] = (byte)v;
                    row[x * 3 + 1] = (byte)(255 - v);
                    row[x * 3 + 2] = (byte)(y * 255 / Height);
                }
                Marshal.Copy(row, 0, IntPtr.Add(buffer, y * Stride), Stride);
            }
            size = Stride * Height;
            return 0;
        }
    }
}
