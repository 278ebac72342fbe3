// Stand-in for the main app, ZenveNo.exe, which the updater reads the version of, installs and starts.
using System;
using System.Diagnostics;

namespace ZenveNo
{
    public static class Program
    {
        public static void Main()
        {
            var version = FileVersionInfo.GetVersionInfo(typeof(Program).Assembly.Location).FileVersion;
            Console.WriteLine($"ZenveNo {version}");
            Console.WriteLine("Press Enter to quit.");
            Console.ReadLine();
        }
    }
}
