// Test-side stand-in for WPF's System.Windows.Application, which does not run on Linux: it records Shutdown.
namespace System.Windows
{
    public class Application
    {
        public static Application Current { get; } = new Application();

        public bool ShutdownRequested { get; set; }

        public void Shutdown() => ShutdownRequested = true;
    }
}
