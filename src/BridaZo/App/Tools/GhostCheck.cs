using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text.RegularExpressions;
using RainCleaner.Core.Programs;
using RainCleaner.Core.Startup;

namespace BridaZo.App.Tools;

/// <summary>
/// The driver ghost check, read-only: every kernel driver and service Windows lists is matched to
/// the installed programs (the 64-bit, 32-bit and user uninstall entries) by its file first (the
/// file lies in a program's InstallLocation), then by name alone (its name or display name shares a
/// distinctive word with a program's name or publisher). What matches nothing is a ghost.
/// Microsoft's own are left out: those whose file's version information names Microsoft as the
/// company (a file that cannot be read is not taken for Microsoft's).
/// </summary>
public static class GhostCheck
{
    /// <summary>Words too common in driver, service and program names to tie one to another.</summary>
    private static readonly HashSet<string> Common = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "for", "inc", "ltd", "llc", "gmbh", "corp", "corporation", "company", "version",
        "driver", "drivers", "service", "services", "windows", "system", "kernel", "mode", "device",
        "software", "program", "update", "updater", "support", "helper", "host", "manager", "agent",
        "controller", "adapter", "filter", "virtual", "network", "audio", "graphics", "display",
        "wireless", "usb", "x64", "x86", "bit", "pcie",
    };

    /// <summary>Runs the check: Win32_SystemDriver, then Win32_Service, against the installed programs.</summary>
    public static GhostCheckResult Run()
    {
        var programs = InstalledPrograms.Read();
        var ghosts = new List<Ghost>();
        var unread = new List<string>();
        int seen = 0, microsoft = 0, byFile = 0, byName = 0;
        foreach (var (kind, cls) in new[] { ("Driver", "Win32_SystemDriver"), ("Service", "Win32_Service") })
        {
            try
            {
                using var s = new ManagementObjectSearcher($"SELECT Name, DisplayName, PathName, State FROM {cls}");
                foreach (ManagementObject mo in s.Get())
                {
                    seen++;
                    var raw = mo["PathName"] as string ?? "";
                    var file = kind == "Driver" ? SecurityAudit.NormalisePath(raw) ?? raw.Trim().Trim('"') : StartupReader.FileOf(raw);
                    var name = mo["Name"] as string ?? "";
                    var display = mo["DisplayName"] as string ?? "";
                    if (IsMicrosoft(file)) microsoft++;
                    else if (InstalledPrograms.Owner(programs, file) is not null) byFile++;
                    else if (ByName(programs, name, display) is not null) byName++;
                    else ghosts.Add(new Ghost(kind, name, file, mo["State"] as string ?? "", Why(file, name, display)));
                }
            }
            catch { unread.Add(cls); }
        }
        return new GhostCheckResult(ghosts, programs.Count, seen, microsoft, byFile, byName, unread);
    }

    /// <summary>The first installed program whose name or publisher shares a distinctive word with <paramref name="name"/> or <paramref name="displayName"/>, or null.</summary>
    public static InstalledProgram? ByName(IEnumerable<InstalledProgram> programs, string name, string displayName)
    {
        var words = Words(name + " " + displayName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return programs.FirstOrDefault(p => Words(p.Name + " " + p.Publisher).Any(words.Contains));
    }

    /// <summary>The distinctive words of a text: runs of letters and digits, three or more long, not all digits, not common.</summary>
    private static IEnumerable<string> Words(string text) =>
        Regex.Split(text, @"[^\p{L}\p{N}]+").Where(w => w.Length >= 3 && !w.All(char.IsDigit) && !Common.Contains(w));

    /// <summary>Whether the file's version information names Microsoft as its company.</summary>
    private static bool IsMicrosoft(string file)
    {
        try { return File.Exists(file) && (FileVersionInfo.GetVersionInfo(file).CompanyName ?? "").Contains("Microsoft", StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>Why a ghost matched nothing, naming its file and the words that were tried.</summary>
    private static string Why(string file, string name, string display)
    {
        var words = Words(name + " " + display).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return (File.Exists(file) ? $"No installed program's folder holds {file}" : $"Its file {file} was not found and lies in no installed program's folder")
            + (words.Count == 0 ? ", and its name has no distinctive word to match." : $", and no installed program or publisher is named with {string.Join(", ", words)}.");
    }
}
