using System.Windows;
using Sm64DecompLevelViewer.Services;

namespace Sm64DecompLevelViewer;

/// <summary>
/// Starts the main window on the project folder given as the first argument, or the one last used.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var settingsService = new SettingsService();
        var settings = settingsService.LoadSettings();
        if (e.Args.Length > 0) settings.ProjectPath = Path.GetFullPath(e.Args[0]);
        MainWindow = new MainWindow(settingsService, settings);
        MainWindow.Show();
    }
}
