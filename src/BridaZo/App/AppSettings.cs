using System.IO;
using System.Text.Json;

namespace BridaZo.App;

/// <summary>Small persisted settings (auto-scan toggle etc.).</summary>
public sealed class AppSettings
{
    public bool AutoScan { get; set; } = true;

    /// <summary>The AI model Rain AI asks first (Settings' AI provider box, free text such as
    /// "anthropic/claude-sonnet-4.6"); blank leaves the choice to Rain AI's built-in models.</summary>
    public string AiModel { get; set; } = "";

    /// <summary>The user's own AI key (Settings' AI provider and About's access key), kept on this PC
    /// only; blank uses the key built into Rain AI.</summary>
    public string AiKey { get; set; } = "";

    static string PathOf => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BridaZo", "settings.json");

    /// <summary>
    /// A missing, unreadable or malformed file, or a JSON null, all fall back to defaults, so
    /// startup never fails on settings.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(PathOf)) return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(PathOf)) ?? new AppSettings();
        }
        catch { }
        return new AppSettings();
    }

    /// <summary>
    /// Saving is best-effort; a write failure is swallowed and the in-memory values stay in effect.
    /// </summary>
    public void Save()
    {
        try { Directory.CreateDirectory(Path.GetDirectoryName(PathOf)!); File.WriteAllText(PathOf, JsonSerializer.Serialize(this)); }
        catch { }
    }
}
