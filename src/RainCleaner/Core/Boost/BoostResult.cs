/*
 * Holds the outcome of a boost: whether it is active, the game, how many background processes were
 * eased, how much memory was released, and each step marked applied or not. ForegroundWindow asks
 * user32 which process owns the foreground window.
 */
using System.Runtime.InteropServices;

namespace RainCleaner.Core.Boost;

public sealed class BoostResult
{
    public bool IsBoosting { get; init; }
    public string GameName { get; init; } = "";
    public int BackgroundProcessesEased { get; set; }
    public long MemoryReleasedBytes { get; set; }
    /// <summary>
    /// The property is get-only, but the list can still be changed, so steps are added to this
    /// instance.
    /// </summary>
    public List<BoostStep> Steps { get; } = new();
}

public sealed class BoostStep
{
    public required string Id { get; init; }
    public string Detail { get; init; } = "";
    public required bool Applied { get; init; }
}

public sealed class ProRequiredException : Exception
{
    public ProRequiredException() : base("Boosting is part of Pro. Everything else keeps working without it.") { }
}

internal static class ForegroundWindow
{
    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId", SetLastError = true)]
    private static extern int GetWindowThreadProcessId(nint window, out int processId);

    /// <summary>The process owning the foreground window, or 0 when there is none.</summary>
    public static int OwnerProcessId()
    {
        // Any failure in the native calls also yields 0, the same value as when there is no
        // window.
        try
        {
            var window = GetForegroundWindow();
            if (window == IntPtr.Zero) return 0;

            // The returned thread id is discarded; only the out process id is used.
            GetWindowThreadProcessId(window, out var processId);
            return processId;
        }
        catch { return 0; }
    }
}
