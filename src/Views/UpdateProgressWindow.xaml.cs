/*
 * Drives the updater's window. On load it checks for a newer main app and updates at once if one
 * exists; otherwise it shows the installed version or reports that the main app is missing. The
 * window is both the progress and the status sink of its UpdateHandler, so download progress and
 * the final status go straight into its controls. Buttons launch the main app, open the release
 * notes in the browser, or force an update whatever the version check says.
 */
using ZenveNo.Updater.Utilities;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace ZenveNo.Updater.Views
{
    public partial class UpdateProgressWindow : IProgressReporter, IStatusUpdater
    {
        private readonly UpdateHandler updateHandler;

        public UpdateProgressWindow()
        {
            InitializeComponent();
            updateHandler = new UpdateHandler(this, this);
            Loaded += Window_Loaded;
        }

        public void ReportProgress(double progress)
        {
            // The incoming fraction is scaled by 100, so 0.5 sets the bar to 50.
            Progress.Value = progress * 100;
        }

        public void UpdateStatus(string status)
        {
            StatusLabel.Text = status;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The force button stays disabled while the load-time check and any automatic update
            // run, so a forced update cannot start alongside them.
            ForceUpdateButton.IsEnabled = false;
            ForceUpdateButton.Style = (Style)FindResource("ErrorButtonStyle");

            if (await updateHandler.IsUpdateAvailableAsync())
            {
                StartMainAppButton.IsEnabled = false;
                StartMainAppButton.Style = (Style)FindResource("ErrorButtonStyle");

                // On success HandleUpdateAsync shuts the app down, so the re-enabling below
                // matters when the update fails and the window stays open.
                await updateHandler.HandleUpdateAsync();

                StartMainAppButton.IsEnabled = true;
                StartMainAppButton.Style = (Style)FindResource("SuccessButtonStyle");
            }
            else if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "ZenveNo.exe")))
            {
                UpdateStatus("Main app not found.");
                StartMainAppButton.IsEnabled = false;
                StartMainAppButton.Style = (Style)FindResource("ErrorButtonStyle");
            }
            else
            {
                var appDirectory = AppContext.BaseDirectory;
                var appPath = Path.Combine(appDirectory, "ZenveNo.exe");
                var currentMainAppVersion = FileVersionInfo.GetVersionInfo(appPath).FileVersion;
                UpdateStatus($"No update available. You are on the latest version: {currentMainAppVersion}.");

                StartMainAppButton.IsEnabled = true;
            }

            ForceUpdateButton.IsEnabled = true;
            ForceUpdateButton.Style = (Style)FindResource("SuccessButtonStyle");
        }

        private void StartMainAppButton_Click(object sender, RoutedEventArgs e)
        {
            // Launching is followed by shutdown, so only the main app keeps running.
            if (StartMainAppButton.IsEnabled)
            {
                Process.Start("ZenveNo.exe");
                Application.Current.Shutdown();
            }
        }

        private void OpenReleaseNotesButton_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute hands the address to the operating system, which opens it in the
            // default browser.
            var psi = new ProcessStartInfo
            {
                FileName = UpdateHandler.UpdateServer + "/release-notes.php",
                UseShellExecute = true
            };
            Process.Start(psi);
        }

        /// <summary>
        /// Skips the version check, so this also reinstalls a version that is already current.
        /// </summary>
        private async void ForceUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            StartMainAppButton.IsEnabled = false;
            StartMainAppButton.Style = (Style)FindResource("ErrorButtonStyle");

            await updateHandler.HandleUpdateAsync();

            StartMainAppButton.IsEnabled = true;
            StartMainAppButton.Style = (Style)FindResource("SuccessButtonStyle");
        }
    }
}
