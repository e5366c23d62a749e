/*
 * Offers one update. The constructor shows the current and new versions and the release notes. The
 * download button fetches the installer through UpdateService while reporting progress, then
 * starts the installer and shuts the application down. The download and Window_Closing share one
 * token source, so closing the window during the download cancels the fetch.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace GalneNo
{
    public partial class Wupdate : Window
    {
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly UpdateInfo update;
        private readonly string deviceId;
        /// <summary>
        /// Set just before the installer starts, so the close caused by Shutdown does not cancel
        /// the token.
        /// </summary>
        private bool installerStarting;

        public Wupdate(UpdateInfo update, string deviceId, string currentVersion)
        {
            InitializeComponent();
            this.update = update ?? throw new ArgumentNullException(nameof(update));
            this.deviceId = deviceId;
            CurrentVersionText.Text = currentVersion;
            NewVersionText.Text = update.Version;
            // Blank or whitespace-only notes are replaced by a localized placeholder.
            ReleaseNotesText.Text = string.IsNullOrWhiteSpace(update.ReleaseNote)
                ? GetResource("wupdate_no_release_notes", "Описание изменений не предоставлено.")
                : update.ReleaseNote;
        }

        private async void Download_Click(object sender, RoutedEventArgs e)
        {
            DownloadButton.IsEnabled = false;
            DownloadProgress.Visibility = Visibility.Visible;
            DownloadStatus.Visibility = Visibility.Visible;
            DownloadStatus.Text = GetResource("wupdate_downloading", "Скачивание обновления...");

            // Progress<T> posts its callback to the context captured here, which is the UI thread,
            // so the handler may touch controls. A report without a Percentage switches the bar to
            // indeterminate.
            var progress = new Progress<UpdateDownloadProgress>(value =>
            {
                if (value.Percentage.HasValue)
                {
                    DownloadProgress.IsIndeterminate = false;
                    DownloadProgress.Value = value.Percentage.Value;
                    DownloadStatus.Text = $"{GetResource("wupdate_downloading", "Скачивание обновления...")} {value.Percentage.Value}%";
                }
                else
                {
                    DownloadProgress.IsIndeterminate = true;
                }
            });

            try
            {
                var installerPath = await UpdateService.DownloadUpdateAsync(
                    deviceId,
                    update.Version,
                    progress,
                    cancellation.Token);

                // Forces a full bar, since the last report may have been below 100 or
                // indeterminate.
                DownloadProgress.IsIndeterminate = false;
                DownloadProgress.Value = 100;
                DownloadStatus.Text = GetResource("wupdate_starting", "Запуск установщика...");
                installerStarting = true;
                UpdateService.StartInstaller(installerPath);
                Application.Current.Shutdown();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other failure is logged and shown, and then the button is re-enabled and the
                // progress hidden so the user can try again. A cancellation, raised when the
                // window closes, is ignored.
                Log.Write(ex);
                MessageBox.Show(
                    this,
                    GetResource("wupdate_download_error", "Не удалось скачать обновление.") + "\n" + ex.Message,
                    GetResource("wupdate_title", "Обновление"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                DownloadButton.IsEnabled = true;
                DownloadProgress.Visibility = Visibility.Collapsed;
                DownloadStatus.Visibility = Visibility.Collapsed;
            }
        }

        private void Later_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!installerStarting)
                cancellation.Cancel();
        }

        private static string GetResource(string key, string fallback)
        {
            // Returns the fallback when there is no Application, when the key is missing, or when
            // its value is not a string.
            return Application.Current?.TryFindResource(key) as string ?? fallback;
        }
    }
}
