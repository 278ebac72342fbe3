/*
 * Tests UpdateHandler against a local HttpListener standing in for the update server. The
 * constructor copies this test assembly to ZenveNo.exe in the output folder, points
 * ZENVENO_UPDATE_SERVER at the listener and starts Serve, which answers each request from the
 * mainAppVersion and release fields. The class passes itself to UpdateHandler as both reporter and
 * updater, so progress and statuses collect what the handler reports.
 * Application.Current.ShutdownRequested shows whether the handler asked the app to exit. xUnit
 * builds a new instance per test, and Dispose closes that instance's listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Xunit;
using ZenveNo.Updater.Utilities;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenveNo.Updater.Tests
{
    // The updater's folder is this test's output folder, and its server, set by ZENVENO_UPDATE_SERVER, a listener on 127.0.0.1.
    public class UpdateHandlerTests : IProgressReporter, IStatusUpdater, IDisposable
    {
        private static readonly string AppDirectory = AppContext.BaseDirectory;
        private static readonly string MainAppPath = Path.Combine(AppDirectory, "ZenveNo.exe");
        private readonly HttpListener server = new HttpListener();
        /// <summary>
        /// Chosen once per instance and used both as the listener prefix and in the download URL of
        /// the version JSON.
        /// </summary>
        private readonly string serverAddress = $"http://127.0.0.1:{FreePort()}";
        private readonly List<double> progress = new List<double>();
        private readonly List<string> statuses = new List<string>();
        /// <summary>
        /// Read on every version request, so a test can change it between checks.
        /// </summary>
        private string mainAppVersion = "2.0.0.0";
        /// <summary>
        /// Served for every path except the version file; it stays empty until the install test
        /// zips a release into it.
        /// </summary>
        private byte[] release = Array.Empty<byte>();

        public UpdateHandlerTests()
        {
            // A copy of a managed assembly has a file version (1.0.0.0) on Linux too.
            File.Copy(typeof(UpdateHandlerTests).Assembly.Location, MainAppPath, true);
            Environment.SetEnvironmentVariable("ZENVENO_UPDATE_SERVER", serverAddress);
            // Application.Current is one static instance shared by every test, so its flag is
            // reset here.
            Application.Current.ShutdownRequested = false;
            server.Prefixes.Add(serverAddress + "/");
            server.Start();
            _ = Task.Run(Serve);
        }

        void IProgressReporter.ReportProgress(double value) => progress.Add(value);

        void IStatusUpdater.UpdateStatus(string status) => statuses.Add(status);

        /// <summary>
        /// Closing the listener makes the pending GetContextAsync throw, and Serve then returns.
        /// </summary>
        public void Dispose() => server.Close();

        private async Task Serve()
        {
            while (server.IsListening)
            {
                HttpListenerContext context;
                try { context = await server.GetContextAsync(); } catch { return; }
                // Only the exact version path gets JSON; any other path, including the MainApp.zip
                // URL the JSON names, gets the release bytes.
                var body = context.Request.Url!.AbsolutePath == "/downloads/pro/ProVersion.json"
                    ? Encoding.UTF8.GetBytes($"{{\"MainAppVersion\":\"{mainAppVersion}\",\"MainAppDownloadUrl\":\"{serverAddress}/MainApp.zip\"}}")
                    : release;
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick an unused port, which is read back and released for
        /// the HttpListener to take.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public async Task CheckSaysYesForANewerVersionAndNoForTheSame()
        {
            var handler = new UpdateHandler(this, this);
            Assert.True(await handler.IsUpdateAvailableAsync());

            mainAppVersion = "1.0.0.0";
            Assert.False(await handler.IsUpdateAvailableAsync());
        }

        [Fact]
        public async Task CheckSaysNoWithoutTheMainAppOrWithAnUnreadableVersion()
        {
            // The handler is expected to answer false, not throw, for a server version that does
            // not parse.
            mainAppVersion = "two";
            Assert.False(await new UpdateHandler(this, this).IsUpdateAvailableAsync());

            mainAppVersion = "2.0.0.0";
            // Without ZenveNo.exe there is no local version to compare; the next test's
            // constructor copies it back.
            File.Delete(MainAppPath);
            Assert.False(await new UpdateHandler(this, this).IsUpdateAvailableAsync());
        }

        [Fact]
        [UnsupportedOSPlatform("windows")]
        public async Task InstallReplacesTheFilesCleansUpAndStartsTheNewMainApp()
        {
            var releaseFolder = Directory.CreateTempSubdirectory().FullName;
            var started = Path.Combine(AppDirectory, "started.txt");
            File.Delete(started);
            var newMainApp = Path.Combine(releaseFolder, "ZenveNo.exe");
            // The new main app is a shell script that writes 2.0 into started.txt beside itself,
            // so its start shows up in the app folder.
            File.WriteAllText(newMainApp, "#!/bin/sh\necho 2.0 > \"$(dirname \"$0\")/started.txt\"\n");
            // Octal 755 makes the script executable (rwxr-xr-x).
            File.SetUnixFileMode(newMainApp, (UnixFileMode)Convert.ToInt32("755", 8));
            Directory.CreateDirectory(Path.Combine(releaseFolder, "Languages"));
            // The temp folder path is unique to this run, so finding it in the installed en.txt
            // shows the file was overwritten.
            File.WriteAllText(Path.Combine(releaseFolder, "Languages", "en.txt"), releaseFolder);
            var zip = new MemoryStream();
            ZipFile.CreateFromDirectory(releaseFolder, zip);
            release = zip.ToArray();
            // Snapshot of download files already present; the install must leave this set
            // unchanged.
            var downloads = Directory.GetFiles(AppDirectory, "MainAppUpdate.zip*");
            var temp = Directory.CreateTempSubdirectory().FullName;
            var tmpdir = Environment.GetEnvironmentVariable("TMPDIR");
            // On Unix the temp path follows TMPDIR, so anything the updater puts there lands in an
            // empty folder that is checked afterwards.
            Environment.SetEnvironmentVariable("TMPDIR", temp);

            try
            {
                await new UpdateHandler(this, this).HandleUpdateAsync();
            }
            finally
            {
                Environment.SetEnvironmentVariable("TMPDIR", tmpdir);
            }

            Assert.Equal(new[] { "Update completed successfully." }, statuses);
            Assert.Equal(1, progress.Last());
            Assert.Equal(releaseFolder, File.ReadAllText(Path.Combine(AppDirectory, "Languages", "en.txt")));
            Assert.Equal(downloads, Directory.GetFiles(AppDirectory, "MainAppUpdate.zip*"));
            Assert.Empty(Directory.GetFileSystemEntries(temp));
            Assert.True(Application.Current.ShutdownRequested);
            // Polls up to 50 times 100 ms, about 5 s, for the started script to write its file.
            for (var i = 0; i < 50 && !File.Exists(started); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal("2.0", File.ReadAllText(started).Trim());

            // A file that is locked in the app's folder fails the install: it is not reported done, nor is the main app started.
            statuses.Clear();
            Application.Current.ShutdownRequested = false;
            // FileShare.None keeps the file open exclusively while the second install runs.
            using (File.Open(Path.Combine(AppDirectory, "Languages", "en.txt"), FileMode.Open, FileAccess.Read, FileShare.None))
            {
                await new UpdateHandler(this, this).HandleUpdateAsync();
            }

            Assert.StartsWith("Update access failed: ", Assert.Single(statuses));
            Assert.False(Application.Current.ShutdownRequested);
        }

        [Fact]
        public async Task UnreachableServerGivesNoUpdateAndADownloadFailure()
        {
            // A freshly freed port has no listener, so requests to it fail to connect.
            Environment.SetEnvironmentVariable("ZENVENO_UPDATE_SERVER", $"http://127.0.0.1:{FreePort()}");
            var handler = new UpdateHandler(this, this);

            Assert.False(await handler.IsUpdateAvailableAsync());
            await handler.HandleUpdateAsync();

            // Exactly one status is expected: the failed check adds none, and the download attempt
            // adds the failure.
            Assert.StartsWith("Update download failed: ", Assert.Single(statuses));
            Assert.False(Application.Current.ShutdownRequested);
        }
    }
}
