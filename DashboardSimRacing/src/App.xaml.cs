/*
 * Application start: App.xaml names this class as the application definition, and OnStartup
 * opens the dashboard designer, MainWindow.
 */
using System.Windows;

namespace DashboardSimRacing
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            new MainWindow().Show();
        }
    }
}
