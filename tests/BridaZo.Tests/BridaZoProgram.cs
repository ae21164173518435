using System.Diagnostics;

namespace BridaZo.Tests;

/// <summary>Runs the built BridaZo program the way a user does: the program file with its arguments.</summary>
internal static class BridaZoProgram
{
    /// <summary>The program file built beside the tests.</summary>
    public static string File => Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "BridaZo.exe" : "BridaZo");

    /// <summary>Runs <paramref name="program"/> with <paramref name="args"/> and the extra environment given; returns its exit code and output.</summary>
    public static (int Code, string Out, string Err) Start(string program, IDictionary<string, string>? env, params string[] args)
    {
        var info = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in args) info.ArgumentList.Add(a);
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) info.Environment[k] = v;
        using var p = Process.Start(info)!;
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output, err.Result);
    }

    public static (int Code, string Out, string Err) Run(params string[] args) => Start(File, null, args);
}
