using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace BridaZo.App;

/// <summary>The activity log — one small JSON line per action BridaZo takes, shown in the History page.</summary>
public static class HistoryLog
{
    /// <summary>
    /// Stored under the all-users data folder, unlike settings, which are per user.
    /// </summary>
    static string PathOf => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BridaZo", "history.jsonl");

    public static void Add(string action, string detail)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf)!);
            // Local time, formatted as text so each line stays a self-contained JSON record.
            var item = new HistoryItem { Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Action = action, Detail = detail };
            File.AppendAllText(PathOf, JsonSerializer.Serialize(item) + "\n");
        }
        catch { /* history is best-effort */ }
    }

    /// <summary>Empties the history (the History page's Clear). Best-effort, like adding.</summary>
    public static void Clear()
    {
        try { File.Delete(PathOf); } catch { }
    }

    public static List<HistoryItem> Read()
    {
        var list = new List<HistoryItem>();
        try
        {
            if (!File.Exists(PathOf)) return list;
            foreach (var line in File.ReadLines(PathOf))
            {
                // A corrupt or partial line is skipped on its own so the rest of the history still
                // loads.
                try { var h = JsonSerializer.Deserialize<HistoryItem>(line); if (h != null) list.Add(h); } catch { }
            }
        }
        catch { }
        // The file is appended in time order, so reversing puts the newest entry first.
        list.Reverse(); // newest first
        return list;
    }
}

public sealed class HistoryItem
{
    public string Time { get; set; } = "";
    public string Action { get; set; } = "";
    public string Detail { get; set; } = "";
}
