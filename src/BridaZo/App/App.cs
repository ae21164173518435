namespace BridaZo.App;

/// <summary>The program's start and what every part shares: the log and the start modes.</summary>
public partial class App
{
    /// <summary>Started with --dev: no automatic scan at start.</summary>
    public static bool DevMode { get; set; }

    /// <summary>Started with --screens: screenshots for the store page, with virtual-machine devices left out.</summary>
    public static bool ShotMode { get; set; }

    private static readonly object LogLock = new();

    /// <summary>Appends a time-stamped line to %LocalAppData%\BridaZo\log.txt. Never throws.</summary>
    public static void Log(string line)
    {
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BridaZo", "log.txt");
            lock (LogLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
            }
        }
        catch { }
    }

    /// <summary>--selftest: prints the offline checks; exit code 1 when any of them fails.</summary>
    internal static int RunSelfTest()
    {
        Cli.AttachCallerConsole();
        var report = SelfTest.Run();
        Console.Write(report);
        return report.Split('\n').Any(l => l.StartsWith("FAIL", StringComparison.Ordinal)) ? 1 : 0;
    }

#if !WINDOWS
    /// <summary>The command line; there is no window on this system, so without a command the usage is printed.</summary>
    public static int Main(string[] args)
    {
        DevMode = args.Contains("--dev");
        if (Cli.IsCommand(args)) return Cli.Run(args);
        if (args.Contains("--selftest")) return RunSelfTest();
        Cli.Run(["help"]);
        return 2;
    }
#endif
}

#if !WINDOWS
/// <summary>Without the window there is nothing to translate on screen: English is the source text.</summary>
internal static class Loc
{
    public static string T(string s) => s ?? "";
}
#endif
