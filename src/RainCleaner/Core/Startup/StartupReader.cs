using System.Management;
using System.Xml.Linq;
using Microsoft.Win32;
using RainCleaner.Core.Programs;

namespace RainCleaner.Core.Startup;

/// <summary>
/// Reads, without changing anything, what starts with Windows: the Run and RunOnce keys of the user
/// and the machine (32-bit too), the two Startup folders, scheduled tasks that run at logon or boot
/// (their XML in %SystemRoot%\System32\Tasks) and running services that start automatically.
/// Microsoft's own is left out: an item whose file belongs to an installed program published by
/// Microsoft, or whose file lies under %SystemRoot% with no installed program behind it.
/// A place that cannot be read contributes nothing.
/// </summary>
public static class StartupReader
{
    private const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string Run32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>Every startup item that is not Microsoft's own, in the order of the places above.</summary>
    public static IReadOnlyList<StartupItem> Read()
    {
        var programs = InstalledPrograms.Read();
        var found = new List<StartupItem>();
        void Add(StartupSource source, string name, string command, string when)
        {
            var file = FileOf(command);
            var owner = InstalledPrograms.Owner(programs, file);
            if (IsMicrosoft(file, owner, SystemRoot)) return;
            var publisher = owner?.Publisher ?? "";
            var by = publisher.Length > 0 ? " from " + publisher : " (publisher unknown)";
            found.Add(new StartupItem(source, name, command, file, publisher, $"Runs {file[(file.LastIndexOfAny(['\\', '/']) + 1)..]}{by} {when}."));
        }

        foreach (var (hive, path, source, when) in new[]
        {
            (Registry.CurrentUser, Run, StartupSource.RegistryUser, "every time you sign in"),
            (Registry.LocalMachine, Run, StartupSource.RegistryMachine, "every time anyone signs in"),
            (Registry.LocalMachine, Run32, StartupSource.RegistryMachine32, "every time anyone signs in"),
            (Registry.CurrentUser, Run + "Once", StartupSource.RunOnceUser, "once, the next time you sign in"),
            (Registry.LocalMachine, Run + "Once", StartupSource.RunOnceMachine, "once, the next time anyone signs in"),
            (Registry.LocalMachine, Run32 + "Once", StartupSource.RunOnceMachine32, "once, the next time anyone signs in"),
        })
        {
            try
            {
                using var key = hive.OpenSubKey(path);
                foreach (var name in key?.GetValueNames() ?? [])
                    if (key!.GetValue(name) is string command && command.Trim().Length > 0) Add(source, name, command, when);
            }
            catch { }
        }

        foreach (var (folder, source, when) in new[]
        {
            (Environment.SpecialFolder.Startup, StartupSource.FolderUser, "every time you sign in"),
            (Environment.SpecialFolder.CommonStartup, StartupSource.FolderCommon, "every time anyone signs in"),
        })
        {
            var dir = Environment.GetFolderPath(folder);
            if (dir.Length == 0 || !Directory.Exists(dir)) continue;
            foreach (var file in Directory.GetFiles(dir).Where(f => !Path.GetFileName(f).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)))
                Add(source, Path.GetFileNameWithoutExtension(file), file, when);
        }

        var tasks = Path.Combine(SystemRoot, "System32", "Tasks");
        // A task folder this user may not read is skipped (the options' default) rather than ending the list.
        try
        {
            foreach (var file in Directory.Exists(tasks) ? Directory.GetFiles(tasks, "*", new System.IO.EnumerationOptions { RecurseSubdirectories = true }) : [])
            {
                try
                {
                    var xml = XDocument.Load(file).Descendants().ToList();
                    var logon = xml.Any(e => e.Name.LocalName == "LogonTrigger");
                    var boot = xml.Any(e => e.Name.LocalName == "BootTrigger");
                    var command = xml.FirstOrDefault(e => e.Name.LocalName == "Command")?.Value.Trim();
                    if ((!logon && !boot) || string.IsNullOrEmpty(command)) continue;
                    var arguments = xml.FirstOrDefault(e => e.Name.LocalName == "Arguments")?.Value.Trim();
                    if (!command.StartsWith('"') && command.Contains(' ')) command = $"\"{command}\"";
                    Add(StartupSource.ScheduledTask, Path.GetRelativePath(tasks, file).Replace('/', '\\'),
                        string.IsNullOrEmpty(arguments) ? command : command + " " + arguments,
                        boot && logon ? "when Windows starts and at every sign-in" : boot ? "when Windows starts" : "at every sign-in");
                }
                catch { }
            }
        }
        catch { }

        try
        {
            using var services = new ManagementObjectSearcher("SELECT Name, DisplayName, PathName FROM Win32_Service WHERE StartMode='Auto' AND State='Running'");
            foreach (ManagementObject s in services.Get())
                if (s["PathName"] is string command && command.Trim().Length > 0)
                    Add(StartupSource.Service, s["DisplayName"] as string ?? s["Name"] as string ?? "", command, "as a service that starts with Windows and is running now");
        }
        catch { }
        return found;
    }

    /// <summary>The export the Startup page saves: plain text, one item per line.</summary>
    public static string Export(IEnumerable<StartupItem> items) =>
        string.Concat(items.Select(i => $"{i.Name} [{i.Source}]: {i.Summary} Command: {i.Command}{Environment.NewLine}"));

    /// <summary>
    /// The program file a command line starts, environment variables expanded: the quoted part when
    /// it starts with a quote, else everything up to ".exe" (unquoted paths may hold spaces), else
    /// up to the first space.
    /// </summary>
    public static string FileOf(string command)
    {
        var c = Environment.ExpandEnvironmentVariables(command).Trim();
        if (c.StartsWith('"')) return c.IndexOf('"', 1) is var end and > 0 ? c[1..end] : c[1..];
        var exe = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exe > 0) return c[..(exe + 4)];
        var space = c.IndexOf(' ');
        return space > 0 ? c[..space] : c;
    }

    /// <summary>
    /// Whether an item is Microsoft's own: its installed program's publisher names Microsoft, or no
    /// installed program owns its file and the file lies under <paramref name="systemRoot"/>.
    /// </summary>
    public static bool IsMicrosoft(string file, InstalledProgram? owner, string systemRoot) =>
        owner is not null ? owner.Publisher.Contains("Microsoft", StringComparison.OrdinalIgnoreCase) : InstalledPrograms.Holds(systemRoot, file);

    /// <summary>%SystemRoot%, as Windows sets it (C:\Windows when it is not set).</summary>
    private static string SystemRoot => Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows";
}
