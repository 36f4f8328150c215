using System.Windows;
using Lupa.Services;

namespace Lupa;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var settings = AppSettings.Load();
        ThemeManager.Apply(settings.Theme);
        var window = new MainWindow(settings, new AccountService(() => settings.ServerUrl));
        MainWindow = window;
        // Started by Windows with StartHidden on: only the tray icon shows.
        if (!(settings.StartHidden && e.Args.Contains(AppSettings.AutostartArgument)))
            window.Show();
    }
}
