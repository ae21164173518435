namespace RainCleaner.Core.Execution;

/// <summary>One path the cleaner removed, with its verified size in bytes.</summary>
public sealed record RemovedItem(string Path, long Bytes);

/// <summary>
/// Outcome of one cleaning run, filled in as it proceeds. Only WasDryRun is fixed at creation;
/// every other member stays writable or appendable.
/// </summary>
public sealed class CleanResult
{
    public long FreedBytes { get; set; }
    public int RemovedCount { get; set; }
    public List<string> Skipped { get; } = new();
    public List<string> Errors { get; } = new();
    public List<RemovedItem> Removed { get; } = new();
    public List<string> Commands { get; } = new(); // dry-run and denial proof
    public string? JournalPath { get; set; }

    /// <summary>Crash records removed deliberately when their referenced dump was deleted.</summary>
    public List<string> CrashEvidenceRemoved { get; } = new();
    public bool WasDryRun { get; init; }
}
