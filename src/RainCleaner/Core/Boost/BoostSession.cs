using System.IO;
using System.Text.Json;

namespace RainCleaner.Core.Boost;

/// <summary>
/// Remembers who was slowed down and by how much, so "Restore I changed" is
/// exact rather than a guess — and survives a restart.
///
/// Lives under ProgramData. A boost started by an elevated session has to be
/// wound down by a later one (the user's normal tray), and a file in the
/// current user's AppData is a different file for each.
/// </summary>
public sealed class BoostSession
{
    public DateTimeOffset StartedUtc { get; set; } = DateTimeOffset.UtcNow;
    public string GameName { get; set; } = "";
    public string GameExecutable { get; set; } = "";
    public int GameProcessId { get; set; }
    public string GamePriorityBefore { get; set; } = "";

    /// <summary>The power plan that was active before the boost.</summary>
    public string? PowerPlanBefore { get; set; }

    /// <summary>MMCSS scheduling profile values as they were before the boost.</summary>
    public Dictionary<string, string> MmcssBefore { get; set; } = new();

    /// <summary>The game's GPU preference: is there a value, and what is it.</summary>
    public string? GpuPreferenceBefore { get; set; }
    /// <summary>
    /// Kept apart from GpuPreferenceBefore so a restore can tell a value that was absent from one
    /// that was empty or null.
    /// </summary>
    public bool GpuPreferenceExisted { get; set; }

    public List<ProcessRestorePoint> Background { get; set; } = new();

    /// <summary>
    /// CommonApplicationData resolves to the same folder for elevated and normal sessions, which
    /// the restore path depends on.
    /// </summary>
    public static string Path => global::System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "RainCleaner", "boost-session.json");

    public void Save()
    {
        Directory.CreateDirectory(global::System.IO.Path.GetDirectoryName(Path)!);
        // Overwrites any earlier session, so only the most recent boost can be restored from this
        // file.
        File.WriteAllText(Path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// A missing, unreadable or malformed file all come back as null, so callers cannot tell "no
    /// session" from "broken session".
    /// </summary>
    public static BoostSession? Load()
    {
        try
        {
            return File.Exists(Path)
                ? JsonSerializer.Deserialize<BoostSession>(File.ReadAllText(Path))
                : null;
        }
        catch { return null; }
    }

    public static void Clear()
    {
        // Failures are swallowed; a file that could not be deleted will be loaded again on the
        // next run.
        try { if (File.Exists(Path)) File.Delete(Path); } catch { }
    }
}

public sealed class ProcessRestorePoint
{
    public int ProcessId { get; set; }
    public string Name { get; set; } = "";
    public string PriorityClass { get; set; } = "";
    public bool PowerThrottlingChanged { get; set; }
    public bool MemoryPriorityChanged { get; set; }
}
