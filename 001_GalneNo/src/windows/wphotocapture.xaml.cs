/*
 * Shows a dialog that lets the user pick a DirectShow video input device, shows its live preview,
 * freezes one frame and returns it as PNG bytes. Opening a device starts a 100 ms DispatcherTimer
 * that polls PhotoCamera for frames. Once a snapshot is taken, polling is skipped until Retake
 * clears it. Any error goes through ShowError, which stops the timer and releases the camera.
 */
using DirectShowLib;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalneNo.Utilites;

namespace GalneNo.windows
{
    public partial class WphotoCapture : Window
    {
        private DsDevice[] devices = Array.Empty<DsDevice>();
        private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
        private PhotoCamera? camera;
        private BitmapSource? frame;
        private BitmapSource? snapshot;
        /// <summary>
        /// Time of the last received frame, or of the last reset, used for the ten-second no-frame
        /// timeout.
        /// </summary>
        private DateTime lastFrameAt;

        /// <summary>PNG выбранного кадра (заполняется при OK).</summary>
        public byte[]? PhotoBytes { get; private set; }

        public WphotoCapture()
        {
            InitializeComponent();
            timer.Tick += ReadFrame;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Selecting index 0 raises Cameras_SelectionChanged, which opens the first device.
                devices = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
                Cameras.ItemsSource = devices;
                if (devices.Length > 0) Cameras.SelectedIndex = 0;
                else Status.Text = UiText.Get("camera_missing");
            }
            catch (Exception ex) { ShowError(ex); }
        }

        /// <summary>
        /// Releases the previous camera and clears frames before opening the new device. The
        /// buttons stay disabled until the first frame arrives.
        /// </summary>
        private void Cameras_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            timer.Stop();
            camera?.Dispose();
            camera = null;
            frame = snapshot = null;
            Preview.Source = null;
            Capture.IsEnabled = Retake.IsEnabled = Accept.IsEnabled = false;

            if (Cameras.SelectedItem is not DsDevice device) return;

            try
            {
                camera = new PhotoCamera(device);
                lastFrameAt = DateTime.UtcNow;
                Status.Text = UiText.Get("camera_connecting");
                timer.Start();
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void ReadFrame(object? sender, EventArgs e)
        {
            // While a snapshot exists, no frames are read, so the preview stays frozen on the
            // captured image.
            if (snapshot is not null) return;
            try
            {
                var next = camera!.ReadFrame();
                if (next is null)
                {
                    // A null frame is tolerated until ten seconds pass without one. For example,
                    // if frames stop at t, the tick after t+10 s throws, and the catch routes it
                    // to ShowError.
                    if (DateTime.UtcNow - lastFrameAt > TimeSpan.FromSeconds(10))
                        throw new TimeoutException(UiText.Get("camera_timeout"));
                    return;
                }

                lastFrameAt = DateTime.UtcNow;
                Preview.Source = frame = next;
                Capture.IsEnabled = true;
                Status.Text = UiText.Get("camera_connected");
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void Capture_Click(object sender, RoutedEventArgs e)
        {
            if (frame is null) return;
            // Freezes the most recent preview frame; ReadFrame stops replacing the preview from
            // this point on.
            snapshot = frame;
            Capture.IsEnabled = false;
            Retake.IsEnabled = Accept.IsEnabled = true;
            Status.Text = UiText.Get("camera_ready");
        }

        private void Retake_Click(object sender, RoutedEventArgs e)
        {
            snapshot = null;
            frame = null;
            Preview.Source = null;
            Capture.IsEnabled = Retake.IsEnabled = Accept.IsEnabled = false;
            // The timer keeps running, so the next tick resumes the preview. Resetting the
            // timestamp keeps the paused time from counting toward the timeout.
            lastFrameAt = DateTime.UtcNow;
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            if (snapshot is null) return;
            try
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(snapshot));
                using var memory = new MemoryStream();
                encoder.Save(memory);
                PhotoBytes = memory.ToArray();
                // Setting DialogResult closes the dialog so the caller can read PhotoBytes.
                DialogResult = true;
            }
            catch (Exception ex) { ShowError(ex); }
        }

        private void ShowError(Exception ex)
        {
            timer.Stop();
            camera?.Dispose();
            camera = null;
            Capture.IsEnabled = Retake.IsEnabled = Accept.IsEnabled = false;
            Status.Text = UiText.Get("camera_error") + ex.Message;
            Log.Write($"Ошибка веб-камеры: {ex}");
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            timer.Stop();
            timer.Tick -= ReadFrame;
            camera?.Dispose();
            camera = null;
            // The device list enumerated at load is disposed only here, when the window closes.
            foreach (var d in devices) d.Dispose();
        }
    }
}
