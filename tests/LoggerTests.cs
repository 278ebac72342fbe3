/*
 * Checks the updater's logger: Initialize is expected to delete log_updater.txt in the app folder,
 * Log to add a prefixed line to both the console and that file, and LogToFile to add one to the
 * file alone.
 */
using System;
using System.IO;
using Xunit;
using ZenveNo.Updater.Utilities;

namespace ZenveNo.Updater.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void InitializeClearsTheLogAndLogAppendsToConsoleAndFile()
        {
            var logPath = Path.Combine(AppContext.BaseDirectory, "log_updater.txt");
            // Writes a line first so a log file exists and the check that Initialize removes it
            // has something to remove.
            Logger.Log("old");
            var console = new StringWriter();
            var standardOutput = Console.Out;
            Console.SetOut(console);

            try
            {
                Logger.Initialize();
                Assert.False(File.Exists(logPath));
                Logger.Log("first");
                Logger.LogToFile("second");
            }
            finally
            {
                Console.SetOut(standardOutput);
            }

            var lines = File.ReadAllLines(logPath);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith(": first", lines[0]);
            Assert.EndsWith(": second", lines[1]);
            // Only the Log call reaches the captured console; LogToFile's line appears in the file
            // but not here.
            Assert.Equal("first" + Environment.NewLine, console.ToString());
        }
    }
}
