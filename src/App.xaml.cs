/*
 * Starts the WPF application and clears the previous updater log before anything else runs.
 */
using System.Windows;

namespace ZenveNo.Updater
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Utilities.Logger.Initialize();
        }
    }
}
