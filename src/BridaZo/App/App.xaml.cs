using System.Windows;

namespace BridaZo.App;

public partial class App : Application
{
    /// <summary>A command runs the command line and ends with its exit code; otherwise the window opens
    /// (with --screens DIR it renders the screenshots into DIR and closes).</summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;
        if (Cli.IsCommand(args)) { Shutdown(Cli.Run(args)); return; }
        if (args.Contains("--selftest")) { Shutdown(RunSelfTest()); return; }
        DevMode = args.Contains("--dev");
        var screens = Array.IndexOf(args, "--screens") is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        ShotMode = screens != null;
        Loc.Start();
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        if (screens == null) return;
        await window.RenderScreenshotsAsync(screens);
        Shutdown(0);
    }
}
