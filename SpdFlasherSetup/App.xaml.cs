/*
 * Installs a handler for exceptions that escape UI code on the dispatcher, so such a failure shows
 * an error box with its message and stack trace, and the setup then exits instead of crashing.
 */
using System;
using System.Windows;

namespace SpdFlasherSetup
{
    public partial class App : System.Windows.Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            this.DispatcherUnhandledException += (s, args) =>
            {
                System.Windows.MessageBox.Show($"Setup Error: {args.Exception.Message}\n\nStack: {args.Exception.StackTrace}", "Startup Failed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                // Marking the exception handled stops WPF's default crash path, and the explicit
                // shutdown makes sure the setup does not keep running in a broken state.
                args.Handled = true;
                System.Windows.Application.Current.Shutdown();
            };
            base.OnStartup(e);
        }
    }
}
