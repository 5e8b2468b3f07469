using System.IO;
using System.Windows;

namespace SnailCam;

/// <summary>
/// The program's start and its data folder. A plain static class, not an Application: the tests
/// read DataDir on machines that have no WPF.
/// </summary>
public static class App
{
    /// <summary>Where settings.json lives. A non-empty VELRERA_DATA moves it, as it does the videos.</summary>
    public static string DataDir =>
        Environment.GetEnvironmentVariable("VELRERA_DATA") is { Length: > 0 } d ? d
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LORVAREL Snail Cam");

    /// <summary>
    /// No arguments: the splash, then the main window. <c>--screenshots FOLDER</c> drives the main
    /// window through Screenshots.Take and exits 0 once the video exists; <c>--tips-shot FILE.png</c>
    /// saves a picture of the Tips window.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // The main window closing ends the program; the splash closing does not.
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        app.Resources = (ResourceDictionary)Application.LoadComponent(new Uri("/SnailCam;component/Theme.xaml", UriKind.Relative));
        var settings = Settings.Load();
        if (args is ["--tips-shot", var png])
        {
            Screenshots.TipsOnly(png, () => app.Shutdown());
            return app.Run();
        }

        // The main window, not the splash, is the one whose closing ends the program.
        var main = new MainWindow(settings);
        app.MainWindow = main;
        if (args is ["--screenshots", var folder])
        {
            Screenshots.Take(main, folder, code => app.Shutdown(code));
            return app.Run();
        }

        var splash = new SplashWindow();
        splash.Closed += (_, _) => main.Show();
        splash.Show();
        return app.Run();
    }
}
