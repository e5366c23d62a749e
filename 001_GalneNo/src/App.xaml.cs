using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using GalneNo.Utilites;

namespace GalneNo
{
    /// <summary>
    /// Start of the program: interface language, code pages, working folder, one running copy.
    /// A second start hands its file arguments to the running copy and ends; the running copy
    /// opens them in MainWindow, holding them until MainWindow is loaded.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>Interface language, read at start from LanguagePreferences.</summary>
        public static CultureInfo Language { get; private set; } = new CultureInfo("ru-RU");

        /// <summary>Installer settings beside the program; its "Language=" line is the fallback language.</summary>
        public static string InstallerConfigPath => Path.Combine(AppContext.BaseDirectory, "install.ini");

        private static Mutex instanceMutex;
        private InstanceOpenChannel openChannel;
        private readonly List<string> pendingFiles = new List<string>();

        protected override void OnStartup(StartupEventArgs e)
        {
            // File arguments are made full before the working folder changes.
            string[] files = e.Args.Where(a => !string.IsNullOrWhiteSpace(a)).Select(Path.GetFullPath).ToArray();
            // Log, setup_url.ini and ImgCache use paths relative to the working folder.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Language = new CultureInfo(LanguagePreferences.Read(LanguagePreferences.FilePath, InstallerConfigPath));

            // A restart (start_page.RestartApp) starts this copy while the old one is still ending:
            // it gets a few seconds to release the mutex before this copy counts as a second one.
            instanceMutex = new Mutex(false, "GalneNo.Instance." + System.Diagnostics.Process.GetCurrentProcess().SessionId);
            bool first;
            try
            {
                first = instanceMutex.WaitOne(TimeSpan.FromSeconds(3));
            }
            catch (AbandonedMutexException)
            {
                first = true;
            }
            if (!first)
            {
                try
                {
                    InstanceOpenChannel.Send(files);
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
                StartupUri = null;
                Shutdown();
                return;
            }

            pendingFiles.AddRange(files);
            openChannel = new InstanceOpenChannel(paths => Dispatcher.BeginInvoke(new Action(() => OpenFiles(paths))));
            EventManager.RegisterClassHandler(typeof(MainWindow), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((s, a) => OpenFiles(Array.Empty<string>())));
            base.OnStartup(e);
        }

        /// <summary>Opens the files in MainWindow, or keeps them until MainWindow is loaded.</summary>
        private void OpenFiles(string[] paths)
        {
            pendingFiles.AddRange(paths);
            MainWindow window = GalneNo.MainWindow.mw;
            if (window == null || !window.IsLoaded)
                return;

            string[] files = pendingFiles.ToArray();
            pendingFiles.Clear();
            foreach (string file in files)
            {
                try
                {
                    window.OpenExternalTemplate(file);
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                    MessageBox.Show(window, UiText.Get("file_open_error") + file + "\n" + ex.Message);
                }
            }
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;
            window.Activate();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            openChannel?.Dispose();
            // Released here so that a restart (start_page.RestartApp) starts as the first copy.
            if (openChannel != null)
                instanceMutex.ReleaseMutex();
            instanceMutex?.Dispose();
            base.OnExit(e);
        }
    }
}
