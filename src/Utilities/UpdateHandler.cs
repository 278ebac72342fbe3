/*
 * Compares a remote version manifest with the file version of the installed main executable and,
 * on request, runs the update. The update downloads the new package, unpacks it into a fresh
 * temporary folder, closes the running main app, copies the unpacked files over the application
 * folder, deletes the temporary files and relaunches the main app. Progress and status leave
 * through two small interfaces, so the handler holds no UI objects of its own. HandleUpdateAsync
 * runs the private steps in a fixed order: download, extract, replace, clean up. Each step throws
 * on failure, and HandleUpdateAsync turns that into a log entry and a status line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;

namespace ZenveNo.Updater.Utilities
{
    /// <summary>
    /// Receives download progress as a fraction of the announced content length, and only when the
    /// server sends one.
    /// </summary>
    public interface IProgressReporter
    {
        void ReportProgress(double progress);
    }

    /// <summary>
    /// Receives human-readable status lines; the handler uses it for the outcome of an update
    /// attempt.
    /// </summary>
    public interface IStatusUpdater
    {
        void UpdateStatus(string status);
    }

    /// <summary>
    /// Each instance picks one random package file name, so separate handlers never write to the
    /// same package file.
    /// </summary>
    public class UpdateHandler
    {
        private readonly IProgressReporter progressReporter;
        private readonly IStatusUpdater statusUpdater;
        private readonly string updateFileName;
        /// <summary>
        /// The constructor joins this text, a GUID and ".zip" to form the package file name.
        /// </summary>
        private readonly string updateFilePrefix = "MainAppUpdate.zip";

        /// <summary>
        /// Read from the environment on every access, with a fixed default address when
        /// ZENVENO_UPDATE_SERVER is unset. Paths starting with a slash are appended to it, so a
        /// trailing slash in the variable would give a double slash.
        /// </summary>
        public static string UpdateServer => Environment.GetEnvironmentVariable("ZENVENO_UPDATE_SERVER") ?? "https://optimizer.example";

        public UpdateHandler(IProgressReporter progressReporter, IStatusUpdater statusUpdater)
        {
            this.progressReporter = progressReporter;
            this.statusUpdater = statusUpdater;
            this.updateFileName = updateFilePrefix + Guid.NewGuid().ToString() + ".zip";
        }

        /// <summary>
        /// Returns true only when the manifest's main-app version is strictly greater than the file
        /// version of ZenveNo.exe in the updater's folder. A missing executable, a network error,
        /// or an unparsable or absent version is logged and yields false, as does any other
        /// exception caught here.
        /// </summary>
        public async Task<bool> IsUpdateAvailableAsync()
        {
            try
            {
                var versionInfo = await VersionInfo.FromJsonFileAsync(UpdateServer + "/downloads/pro/ProVersion.json");
                var appDirectory = AppContext.BaseDirectory;
                var mainAppPath = Path.Combine(appDirectory, "ZenveNo.exe");

                if (!File.Exists(mainAppPath))
                {
                    Logger.Log($"Main app not found at {mainAppPath}");
                    return false;
                }

                var currentMainAppVersion = Version.Parse(FileVersionInfo.GetVersionInfo(mainAppPath).FileVersion);
                Logger.Log($"Current main app version: {currentMainAppVersion}");
                var latestMainAppVersion = Version.Parse(versionInfo.MainAppVersion);
                Logger.Log($"Latest main app version: {latestMainAppVersion}");

                return latestMainAppVersion > currentMainAppVersion;
            }
            catch (FileNotFoundException ex)
            {
                Logger.Log("File not found: " + ex.FileName);
                return false;
            }
            catch (FormatException ex)
            {
                Logger.Log("Failed to parse version number: " + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log("An error occurred while checking for updates: " + ex.Message);
                return false;
            }
        }

        public async Task HandleUpdateAsync()
        {
            try
            {
                // The manifest is fetched again instead of reused from the availability check, so
                // a forced update works even when that check never ran.
                var versionInfo = await VersionInfo.FromJsonFileAsync(UpdateServer + "/downloads/pro/ProVersion.json");
                var downloadUrl = versionInfo.MainAppDownloadUrl;
                var appDirectory = AppContext.BaseDirectory;
                Logger.Log("App directory: " + appDirectory);
                var updateFilePath = Path.Combine(appDirectory, updateFileName);
                Logger.Log("Update file path: " + updateFilePath);
                await DownloadUpdateAsync(downloadUrl, updateFilePath);

                // A missing package raises FileNotFoundException, which derives from IOException,
                // so it lands in the IOException handler below.
                var tempUpdateDirPath = await ExtractUpdateAsync(updateFilePath);
                Logger.Log("Temp update directory path: " + tempUpdateDirPath);

                // Replacement comes after extraction, so the running main app is only closed once
                // a fully unpacked copy exists.
                await ReplaceFilesAsync(tempUpdateDirPath, appDirectory);
                CleanUp(tempUpdateDirPath, updateFilePath);

                statusUpdater.UpdateStatus("Update completed successfully.");

                // The new main app is launched first and the updater shut down after, so control
                // passes straight to the updated program.
                Process.Start("ZenveNo.exe");
                Application.Current.Shutdown();
            }
            catch (HttpRequestException ex)
            {
                Logger.Log("Failed to download the update: " + ex.Message);
                statusUpdater.UpdateStatus("Update download failed: " + ex.Message);
            }
            catch (IOException ex)
            {
                Logger.Log("Failed to access the file system: " + ex.Message);
                statusUpdater.UpdateStatus("Update access failed: " + ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Log("An unexpected error occurred: " + ex.Message);
                statusUpdater.UpdateStatus("Update unexpected failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Streams the response to disk. ResponseHeadersRead returns as soon as the headers arrive,
        /// so the body is not buffered whole in memory. EnsureSuccessStatusCode turns a non-success
        /// status into HttpRequestException before the file is created.
        /// </summary>
        private async Task DownloadUpdateAsync(string downloadUrl, string updateFilePath)
        {
            using var httpClient = new HttpClient();
            var response = await httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            using var downloadStream = await response.Content.ReadAsStreamAsync();
            using var fileStream = File.Create(updateFilePath);

            var buffer = new byte[8192];
            // Without a Content-Length header this stays 0, so no progress is reported, but the
            // download still runs to the end.
            long totalBytes = response.Content.Headers.ContentLength ?? 0;
            long totalBytesRead = 0;

            while (true)
            {
                var bytesRead = await downloadStream.ReadAsync(buffer, 0, buffer.Length);
                // A read of zero bytes means the response stream has ended.
                if (bytesRead == 0)
                    break;

                await fileStream.WriteAsync(buffer, 0, bytesRead);
                totalBytesRead += bytesRead;
                if (totalBytes > 0)
                {
                    // Example: with 1,000,000 bytes announced, the first full 8192-byte chunk
                    // reports 0.008192, which the window shows as about 0.82.
                    var progress = (double)totalBytesRead / totalBytes;
                    progressReporter.ReportProgress(progress);
                }
            }
        }

        /// <summary>
        /// Unpacks the package into a new GUID-named folder under the system temp path and returns
        /// that folder. A missing package throws FileNotFoundException. Extraction errors are
        /// logged and rethrown unchanged, so HandleUpdateAsync still sees their original type.
        /// </summary>
        private async Task<string> ExtractUpdateAsync(string? updateFilePath)
        {
            if (updateFilePath == null || !File.Exists(updateFilePath))
            {
                Logger.Log("Update file not found.");
                throw new FileNotFoundException("Update file not found.", updateFilePath);
            }

            var tempPath = Path.GetTempPath();
            if (tempPath == null)
            {
                Logger.Log("Failed to get the temporary directory.");
                throw new Exception("Failed to get the temporary directory.");
            }

            var tempUpdateDirPath = Path.Combine(tempPath, "update_" + Guid.NewGuid().ToString());
            try
            {
                // Removing a folder that happens to exist makes sure extraction starts from an
                // empty directory.
                if (Directory.Exists(tempUpdateDirPath))
                {
                    Directory.Delete(tempUpdateDirPath, true);
                }

                // Extraction runs on a pool thread so the window stays responsive. The overwrite
                // flag lets an entry replace a file already written at the same path instead of
                // throwing.
                await Task.Run(() => ZipFile.ExtractToDirectory(updateFilePath, tempUpdateDirPath, true));
            }
            catch (IOException ex)
            {
                Logger.Log("Failed to extract update: " + ex.Message);
                throw;
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.Log("No permission to extract update: " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Log("An error occurred while extracting update: " + ex.Message);
                throw;
            }

            return tempUpdateDirPath;
        }

        /// <summary>
        /// Removes the temp folder and the package. Each delete has its own try, so a failure on
        /// the folder does not skip the package file, and failures are only logged, never rethrown.
        /// Exists returns false for a null path, so null arguments are simply skipped.
        /// </summary>
        private void CleanUp(string? tempUpdateDirPath, string? updateFilePath)
        {
            try
            {
                if (Directory.Exists(tempUpdateDirPath))
                {
                    Directory.Delete(tempUpdateDirPath, true);
                }
            }
            catch (IOException ex)
            {
                Logger.Log("Failed to delete temporary update directory: " + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.Log("No permission to delete temporary update directory: " + ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Log("An error occurred while deleting temporary update directory: " + ex.Message);
            }

            try
            {
                if (File.Exists(updateFilePath))
                {
                    File.Delete(updateFilePath);
                }
            }
            catch (IOException ex)
            {
                Logger.Log("Failed to delete update file: " + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.Log("No permission to delete update file: " + ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Log("An error occurred while deleting update file: " + ex.Message);
            }
        }

        /// <summary>
        /// Closes every running process named ZenveNo, then copies each unpacked file to the same
        /// relative place under appDirectory, overwriting existing files and creating subfolders as
        /// needed. A missing source file or folder skips that entry. Any other error stops the copy
        /// and propagates, and files copied before it stay replaced.
        /// </summary>
        private async Task ReplaceFilesAsync(string? tempUpdateDirPath, string? appDirectory)
        {
            if (tempUpdateDirPath == null)
            {
                Logger.Log("Failed to get the temporary update directory path.");
                throw new Exception("Failed to get the temporary update directory path.");
            }

            if (appDirectory == null)
            {
                Logger.Log("Failed to get the application directory path.");
                throw new Exception("Failed to get the application directory path.");
            }

            // Kill the ZenveNo.exe process
            foreach (var process in Process.GetProcessesByName("ZenveNo"))
            {
                // CloseMainWindow asks the app to close and returns false when it has no main
                // window or the request cannot be sent; only then is the process killed. Waiting
                // for exit releases its hold on the executable and its files before they are
                // overwritten.
                if (!process.CloseMainWindow())
                {
                    process.Kill();
                }
                process.WaitForExit();
            }

            await Task.Run(() =>
            {
                // Walks every subfolder on a pool thread so the copy does not block the UI thread.
                foreach (var file in Directory.GetFiles(tempUpdateDirPath, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        var relativePath = file.Substring(tempUpdateDirPath.Length + 1); // Get the relative path
                        var destinationPath = Path.Combine(appDirectory, relativePath);
                        Logger.Log("Destination path: " + destinationPath);
                        var directoryPath = Path.GetDirectoryName(destinationPath);
                        Logger.Log("Directory path: " + directoryPath);

                        // Ensure the destination directory exists
                        if (!Directory.Exists(directoryPath))
                        {
                            Directory.CreateDirectory(directoryPath);
                        }

                        Logger.Log("Copying file from " + file + " to " + destinationPath);
                        File.Copy(file, destinationPath, true);
                    }
                    catch (FileNotFoundException ex)
                    {
                        // This handler comes before the IOException one, its base class, so a
                        // vanished source file only skips this entry instead of aborting the copy.
                        Logger.Log("Source file not found: " + ex.FileName);
                    }
                    catch (DirectoryNotFoundException ex)
                    {
                        // This one is also placed ahead of IOException, so a missing folder skips
                        // just this file.
                        Logger.Log("Destination directory not found: " + ex.Message);
                    }
                    catch (IOException ex)
                    {
                        Logger.Log("Failed to copy file: " + ex.Message);
                        // Other IO errors, such as a locked destination file, end the copy;
                        // awaiting the task rethrows them into HandleUpdateAsync's IOException
                        // handler.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("An error occurred while replacing files: " + ex.Message);
                        throw;
                    }
                }
            });
        }
    }
}
