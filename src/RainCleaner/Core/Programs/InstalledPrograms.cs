using Microsoft.Win32;

namespace RainCleaner.Core.Programs;

/// <summary>One program as its uninstall entry names it.</summary>
public sealed record InstalledProgram(string Name, string Publisher, string Version, string InstallLocation);

/// <summary>The installed programs, from the uninstall keys Windows keeps (64-bit, 32-bit and the user's own).</summary>
public static class InstalledPrograms
{
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string Uninstall32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Every entry with a display name, once per name; system components and updates that hide
    /// themselves from Programs and Features are left out. An unreadable key contributes nothing.
    /// </summary>
    public static IReadOnlyList<InstalledProgram> Read()
    {
        var found = new List<InstalledProgram>();
        foreach (var (hive, path) in new[] { (Registry.LocalMachine, Uninstall), (Registry.LocalMachine, Uninstall32), (Registry.CurrentUser, Uninstall) })
        {
            try
            {
                using var root = hive.OpenSubKey(path);
                if (root is null) continue;
                foreach (var name in root.GetSubKeyNames())
                {
                    using var key = root.OpenSubKey(name);
                    if (key?.GetValue("DisplayName") is not string display || display.Trim().Length == 0) continue;
                    if (key.GetValue("SystemComponent") is int and 1 || key.GetValue("ParentKeyName") is not null) continue;
                    found.Add(new InstalledProgram(display.Trim(), Text(key, "Publisher"), Text(key, "DisplayVersion"), Text(key, "InstallLocation")));
                }
            }
            catch { }
        }
        return found.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The installed program whose InstallLocation holds <paramref name="file"/>, or null; when
    /// locations nest, the deepest one wins, so the program closest to the file is named.
    /// </summary>
    public static InstalledProgram? Owner(IEnumerable<InstalledProgram> programs, string file) =>
        programs.Where(p => Holds(p.InstallLocation, file)).MaxBy(p => p.InstallLocation.Length);

    /// <summary>Whether <paramref name="path"/> lies inside <paramref name="folder"/> (Windows or local separators, case ignored).</summary>
    internal static bool Holds(string folder, string path)
    {
        var dir = folder.TrimEnd('\\', '/');
        return dir.Length > 0 && path.Length > dir.Length + 1 && path.StartsWith(dir, StringComparison.OrdinalIgnoreCase) && path[dir.Length] is '\\' or '/';
    }

    private static string Text(RegistryKey key, string name) => (key.GetValue(name) as string ?? "").Trim();
}
