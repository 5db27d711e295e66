using System.Windows;
using Flashing;

namespace SpdFlasherGui
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // A saved token goes straight to the main window, whose InitializeAsync checks it with
            // the server; without one the user logs in first.
            Window first = string.IsNullOrEmpty(SettingsStore.LoadSettings().AuthToken) ? new LoginWindow() : new MainWindow();
            first.Show();
        }
    }
}
