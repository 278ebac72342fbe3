/*
 * Writes timestamped lines to a log file in the application folder, and Log also echoes each
 * message to the console. Initialize deletes the old file at startup so each run's log starts
 * fresh. Every write opens, appends and closes the file, so nothing holds it open between
 * messages.
 */
using System;
using System.IO;

namespace ZenveNo.Updater.Utilities
{
    public static class Logger
    {
        public static void LogToFile(string message)
        {
            using var writer = new StreamWriter(LogFilePath, append: true);
            writer.WriteLine($"{DateTime.Now}: {message}");
        }

        /// <summary>
        /// Static initializers run before the first member is used, so every method below sees this
        /// path even though it is declared after LogToFile.
        /// </summary>
        private static readonly string LogFilePath = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "log_updater.txt");

        public static void Initialize() 
        {
            if (File.Exists(LogFilePath))
            {
                File.Delete(LogFilePath);
            }
        }

        public static void Log(string message)
        {
            Console.WriteLine(message);

            using var writer = new StreamWriter(LogFilePath, append: true);
            writer.WriteLine($"{DateTime.Now}: {message}");
        }
    }
}
