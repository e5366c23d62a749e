/*
 * Captures still frames from a DirectShow video device. The constructor builds a graph in which
 * the device's capture output feeds a sample grabber forced to RGB24, and the grabber feeds a null
 * renderer. It starts the graph and records the frame width, height, row stride and row order,
 * which ReadFrame uses to turn the latest buffered sample into a frozen WPF Bgr24 bitmap. Dispose
 * stops the graph and releases the COM objects, and the constructor calls it on any failure before
 * rethrowing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using DirectShowLib;
using System.Windows.Media.Imaging;

namespace GalneNo.Utilites
{
    internal sealed class PhotoCamera : IDisposable
    {
        private IFilterGraph2 graph;
        private ICaptureGraphBuilder2 builder;
        private IBaseFilter source;
        private IBaseFilter renderer;
        private ISampleGrabber grabber;
        private int width;
        private int height;
        private int stride;
        private bool bottomUp;

        public PhotoCamera(DsDevice device)
        {
            try
            {
                graph = (IFilterGraph2)new FilterGraph();
                builder = (ICaptureGraphBuilder2)new CaptureGraphBuilder2();

                DsError.ThrowExceptionForHR(builder.SetFiltergraph((IGraphBuilder)graph));
                DsError.ThrowExceptionForHR(graph.AddSourceFilterForMoniker(
                    device.Mon, null, device.Name, out source));

                grabber = (ISampleGrabber)new SampleGrabber();
                DsError.ThrowExceptionForHR(graph.AddFilter((IBaseFilter)grabber, "Photo capture"));

                var mt = new AMMediaType
                {
                    majorType = MediaType.Video,
                    subType = MediaSubType.RGB24,
                    formatType = FormatType.VideoInfo
                };
                try { DsError.ThrowExceptionForHR(grabber.SetMediaType(mt)); }
                finally { DsUtils.FreeAMMediaType(mt); }

                // Buffering keeps the latest sample in the grabber so ReadFrame can fetch it on
                // demand, and turning one-shot off keeps the graph streaming after the first
                // frame.
                DsError.ThrowExceptionForHR(grabber.SetBufferSamples(true));
                DsError.ThrowExceptionForHR(grabber.SetOneShot(false));

                renderer = (IBaseFilter)new NullRenderer();
                DsError.ThrowExceptionForHR(graph.AddFilter(renderer, "Photo sink"));
                // Connects the device's capture output through the grabber into the null renderer,
                // so frames flow and are discarded without being displayed.
                DsError.ThrowExceptionForHR(builder.RenderStream(
                    PinCategory.Capture, MediaType.Video, source, (IBaseFilter)grabber, renderer));

                mt = new AMMediaType();
                try
                {
                    DsError.ThrowExceptionForHR(grabber.GetConnectedMediaType(mt));
                    if (mt.formatType != FormatType.VideoInfo || mt.formatPtr == IntPtr.Zero)
                        throw new NotSupportedException("Unsupported camera format.");

                    var header = Marshal.PtrToStructure<VideoInfoHeader>(mt.formatPtr);
                    BitmapInfoHeader info = header.BmiHeader;
                    width = info.Width;
                    height = Math.Abs(info.Height);
                    // In a bitmap info header a positive height marks a bottom-up image and a
                    // negative one a top-down image; ReadFrame flips the rows in the first case.
                    bottomUp = info.Height > 0;
                    if (info.BitCount != 24 || width <= 0 || height <= 0 ||
                        width > 8192 || height > 8192)
                        throw new NotSupportedException("Unsupported camera image size.");

                    // Rows are padded to a multiple of 4 bytes. A width of 641 gives 1923 bytes,
                    // adding 3 gives 1926, and clearing the low two bits yields 1924.
                    stride = checked(width * 3 + 3) & ~3;
                }
                finally { DsUtils.FreeAMMediaType(mt); }

                DsError.ThrowExceptionForHR(((IMediaControl)graph).Run());
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public BitmapSource ReadFrame()
        {
            int size = 0;
            // The first call only asks for the buffer size; a failing HRESULT or an empty buffer
            // returns null instead of a frame.
            if (grabber.GetCurrentBuffer(ref size, IntPtr.Zero) < 0 || size == 0)
                return null;
            // The lower bound keeps every row copy inside the buffer, and the upper bound caps the
            // unmanaged allocation at 256 MiB.
            if (size < stride * height || size > 256 * 1024 * 1024)
                throw new InvalidOperationException("Invalid camera buffer size.");

            IntPtr ptr = Marshal.AllocCoTaskMem(size);
            try
            {
                DsError.ThrowExceptionForHR(grabber.GetCurrentBuffer(ref size, ptr));
                byte[] pixels = new byte[stride * height];
                for (int y = 0; y < height; y++)
                {
                    // Bottom-up data is reversed row by row: with a height of 480, output row 0
                    // comes from source row 479.
                    int sourceRow = bottomUp ? height - 1 - y : y;
                    Marshal.Copy(IntPtr.Add(ptr, sourceRow * stride), pixels, y * stride, stride);
                }

                var frame = BitmapSource.Create(
                    width, height, 96, 96,
                    System.Windows.Media.PixelFormats.Bgr24,
                    null, pixels, stride);
                frame.Freeze();
                return frame;
            }
            finally { Marshal.FreeCoTaskMem(ptr); }
        }

        public void Dispose()
        {
            // Stop errors are only logged so that the releases below still run; any field may be
            // null when the constructor failed part-way.
            try { if (graph != null) ((IMediaControl)graph).Stop(); }
            catch (COMException ex) { Log.Write($"Camera stop: {ex}"); }
            Release(renderer); renderer = null;
            Release(grabber); grabber = null;
            Release(source); source = null;
            Release(builder); builder = null;
            Release(graph); graph = null;
        }

        private static void Release(object value)
        {
            try
            {
                if (value != null && Marshal.IsComObject(value))
                    Marshal.ReleaseComObject(value);
            }
            catch (COMException ex) { Log.Write($"Camera release: {ex}"); }
        }
    }
}
