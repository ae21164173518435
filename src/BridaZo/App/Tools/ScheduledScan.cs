using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BridaZo.App.Tools;

/// <summary>One change the weekly check found since its last look at the PC.</summary>
public sealed record ScanAlert(string Kind, string Text);

/// <summary>
/// The weekly check.
///
/// Opt-in. Turning it on registers a Windows scheduled task that on Sundays at 12:00 runs this
/// same program file, from the same local folder, with the "scheduled-scan" argument. Turning it
/// off removes the task.
///
/// Each run looks only at this PC: devices that report a problem, the signature of each installed
/// driver, and any driver matched by the security definitions. It compares the result with the one
/// kept from the previous run and reports only what is new: in the history, in the result kept for
/// the App tab and, when asked, in a Windows notification.
///
/// What it keeps, on this PC only: the current state and the last result, under
/// %LocalAppData%\BridaZo, so the next run can tell what changed.
/// </summary>
public static class ScheduledScan

{
    /// <summary>The task's name, as Windows itself lists it.</summary>
    public const string TaskName = "BridaZo weekly check";

    /// <summary>Windows 10 and later.</summary>
    public static bool NotificationsSupported => Environment.OSVersion.Version.Major >= 10;

    static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BridaZo");

    /// <summary>The last result, read back so the window can show it even with BridaZo closed.</summary>
    public static LastCheck? ReadLast() => Load<LastCheck>(LastPath);

    static string BaselinePath => Path.Combine(Dir, "scan-baseline.json");
    static string LastPath => Path.Combine(Dir, "last-check.json");

    /// <summary>The outcome of one check.</summary>
    public sealed class LastCheck
    {
        public string When { get; set; } = "";
        public bool FirstRun { get; set; }
        public int Drivers { get; set; }
        public List<ScanAlert> Alerts { get; set; } = [];
    }

    /// <summary>
    /// What changed between two checks. Only things that are NEW: a device that was already
    /// unhealthy and still is, or a driver that is still unsigned, is the state this PC was in
    /// when you turned the check on, and reporting it every week would be noise.
    /// </summary>
    public static List<ScanAlert> Diff(ScanSnapshot old, ScanSnapshot now)
    {
        var alerts = new List<ScanAlert>();
        // An empty Definitions on the old snapshot means it carries no definitions name, so no
        // "definitions changed" note can be based on it.
        bool definitionsChanged = old.Definitions.Length > 0 && old.Definitions != now.Definitions;

        // Except compares whole keys and drops duplicates. The key includes the device name, so a
        // renamed device with the same problem counts as new.
        foreach (var p in now.Problems.Except(old.Problems))
        {
            // A limit of 3 keeps a device name that itself contains '|' whole. For example,
            // "ID|28|My|Dev" gives ID, 28 and "My|Dev".
            var f = p.Split('|', 3);
            alerts.Add(new("NewProblem", $"A device reports a problem: {(f.Length > 2 ? f[2] : f[0])} (code {(f.Length > 1 ? f[1] : "?")})"));
        }

        // The key is hash|verdict, so the same file moving from one verdict to the other is
        // reported again.
        foreach (var s in now.Flagged.Except(old.Flagged))
            alerts.Add(new("Flagged", $"A currently installed driver file is matched by BridaZo's current security definitions (SHA-256 {s.Split('|')[0]}).{(definitionsChanged ? " The security definitions were updated since the last check, so the file itself may not be new." : "")}"));

        // Only a drop from Embedded or Catalog to Unsigned is reported. A driver that first
        // appears unsigned, or that has disappeared since the last run, raises nothing here.
        foreach (var (path, sig) in now.Signatures)
            if (sig == "Unsigned" && old.Signatures.TryGetValue(path, out var before)
                && before is "Embedded" or "Catalog")
                alerts.Add(new("Signature", $"A driver that had a valid signature no longer passes the check: {path}"));

        return alerts;
    }

    /// <summary>A compact name for the definitions in use, for the "definitions changed" note only.</summary>
    public static string DefinitionsId() =>
        string.Join("; ", BlocklistData.Current.Sources.Select(x => $"{x.Name} {x.Version} {x.Built}".Replace("  ", " ").Trim()));

    /// <summary>The state the comparison is about, taken now, here, without anything leaving the machine.</summary>
    public static ScanSnapshot Take()
    {
        // Definitions is recorded so the next run can tell whether a new Flagged entry may come
        // from updated definitions rather than a new file.
        var s = new ScanSnapshot { Created = DateTime.UtcNow.ToString("o"), Definitions = DefinitionsId() };
        foreach (var d in Pnp.Devices())
            if (d.ProblemCode != 0) s.Problems.Add($"{d.InstanceId}|{d.ProblemCode}|{d.Name}");
        foreach (var f in SecurityAudit.Run(null, false).Drivers)
        {
            // Keyed by path, so if two findings share a path, the later one wins.
            s.Signatures[f.Path] = f.Signature;
            if (f.Verdict is "KnownVulnerable" or "KnownMalicious")
                s.Flagged.Add($"{f.Sha256}|{f.Verdict}");
        }
        return s;
    }

    /// <summary>
    /// The scheduled run. Takes the current state, compares it with the one kept from the last run,
    /// keeps the new one, records the outcome in the history and, when asked, shows a notification
    /// for anything new.
    /// </summary>
    public static LastCheck Run(bool notify)
    {
        var now = Take();
        var before = Load<ScanSnapshot>(BaselinePath);
        // A baseline written with any other Schema value is dropped, and this run counts as a
        // first run.
        if (before is { Schema: not 1 }) before = null;

        var result = new LastCheck
        {
            When      = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
            FirstRun  = before == null,
            Drivers   = now.Signatures.Count,
        };
        // A first run only records the starting point. Everything already present is accepted
        // without alerts.
        if (before != null) result.Alerts = Diff(before, now);

        // The new baseline is kept even when alerts are raised, so each change is reported once
        // and not again next week.
        Save(BaselinePath, now);
        Save(LastPath, result);
        HistoryLog.Add("Weekly check", result.FirstRun
            ? "First check: this PC's current state was recorded as the starting point."
            : result.Alerts.Count == 0 ? "Nothing new." : string.Join(" | ", result.Alerts.Select(a => a.Text)));

        // The notification comes last. If it fails, the baseline, result and history are already
        // written.
        if (notify && NotificationsSupported && result.Alerts.Count > 0)
            Toast("BridaZo found something new",
                  result.Alerts.Count == 1 ? result.Alerts[0].Text : $"{result.Alerts.Count} new things on this PC. Open BridaZo to see them.");
        return result;
    }

    static T? Load<T>(string path) where T : class
    {
        // A missing, unreadable or malformed file reads as null, which Run then treats as a first
        // run.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null; }
        catch { return null; }
    }

    static void Save(string path, object o)
    {
        Directory.CreateDirectory(Dir);
        // Writing to a side file first means a crash mid-write leaves the previous file intact
        // rather than half-written.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(o, new JsonSerializerOptions { WriteIndented = true }));
        // File.Replace needs the destination to exist, so the very first save moves the file into
        // place instead.
        if (File.Exists(path)) File.Replace(tmp, path, null);
        else File.Move(tmp, path);
    }

    static void Toast(string title, string text)
    {
        // The text goes to PowerShell through its environment, never onto the command line,
        // and PowerShell asks Windows to show the notification.
        try
        {
            var psi = new ProcessStartInfo(Pnp.PowerShell(),
                "-NoProfile -ExecutionPolicy Bypass -Command \"" +
                "$t=[Windows.UI.Notifications.ToastNotificationManager,Windows.UI.Notifications,ContentType=WindowsRuntime];" +
                "$x=$t::GetTemplateContent('ToastText02');$n=$x.GetElementsByTagName('text');" +
                "$n.Item(0).AppendChild($x.CreateTextNode($env:RD_TITLE))|Out-Null;" +
                "$n.Item(1).AppendChild($x.CreateTextNode($env:RD_TEXT))|Out-Null;" +
                "$t::CreateToastNotifier('{1AC14E77-02E7-4E5D-B744-2EB1AE5198B7}\\WindowsPowerShell\\v1.0\\powershell.exe')" +
                ".Show([Windows.UI.Notifications.ToastNotification]::new($x))".Replace("\"", "\\\"") + "\"")
            { UseShellExecute = false, CreateNoWindow = true };
            // Passed as environment variables, so quotes or other characters in the alert text are
            // never parsed as part of the command.
            psi.Environment["RD_TITLE"] = title;
            psi.Environment["RD_TEXT"]  = text;
            using var proc = Process.Start(psi);
            // The wait is bounded at 20 seconds, so a PowerShell process that does not finish
            // cannot hold the scheduled run open.
            proc?.WaitForExit(20_000);
        }
        catch { /* best effort; the result is already in the history */ }
    }

    /// <summary>
    /// What the task that this program registered NOW looks like, so a task that has been edited or
    /// that points at a copy being run from somewhere else can be told apart from the real one.
    /// Returns null when there is no such task, "" when the task cannot be read in full, and the
    /// registered command when it can. Nothing is changed by reading it.
    /// </summary>
    static string? RegisteredCommand()
    {
        var r = Pnp.Run("schtasks.exe", $"/Query /TN \"{TaskName}\" /XML", 20_000);
        // Any failing exit code, including the task not existing, is read as no task.
        if (r.Code != 0) return null;
        var m = Regex.Match(r.Out, @"<Command>(.*?)</Command>", RegexOptions.Singleline);
        // The command may be quoted and is XML-escaped in the definition, so both are undone
        // before comparing paths. A task without a Command element gives "".
        return m.Success ? System.Net.WebUtility.HtmlDecode(m.Groups[1].Value.Trim().Trim('"')) : "";
    }

    /// <summary>On only when the registered task runs this very program file.</summary>
    public static TaskState State()
    {
        var now = RegisteredCommand();
        if (now is null) return TaskState.Off;
        // An empty command cannot be compared, so it falls through to OnElsewhere.
        if (now.Length > 0)
        {
            var ours = Environment.ProcessPath;
            // Windows paths are case-insensitive, and GetFullPath normalises forms such as
            // relative segments before comparing.
            if (ours != null && string.Equals(Path.GetFullPath(now),
                               Path.GetFullPath(ours), StringComparison.OrdinalIgnoreCase))
                return TaskState.On;
        }
        return TaskState.OnElsewhere;
    }

    /// <summary>
    /// OnElsewhere also counts as on, so TurnOff will remove a task that points at another copy.
    /// </summary>
    public static bool IsOn() => State() != TaskState.Off;

    /// <summary>
    /// The scheduled run executes whatever is at %ProcessPath% when the time comes, in THIS folder.
    /// A copy on a network drive is read over the network; a copy on removable media is re-read off
    /// that media on every run, which is slower and easier to pull out mid-task. The check for a
    /// local fixed drive is about reliability, not security: an adversary who can write to this
    /// folder can already write to the file the task runs.
    /// </summary>
    public static (bool ok, string reason) PathAllowed(string exe)
    {
        try
        {
            // A relative path cannot be placed on a drive, and a path starting with \\ is a UNC
            // share.
            if (!Path.IsPathFullyQualified(exe) || exe.StartsWith(@"\\")) return (false, "The program is on a network location. Copy it to a local folder first.");
            string root = Path.GetPathRoot(exe) ?? "";
            if (root.Length == 0) return (false, "The program's location could not be determined.");
            var d = new DriveInfo(root);
            // Only a fixed local drive passes. Removable, network, CD and unknown drive types are
            // all refused.
            if (d.DriveType != DriveType.Fixed)
                return (false, "The program is on a removable or network drive. Copy it to a folder on this PC first.");
            return (true, "");
        }
        catch { return (false, "The program's location could not be checked."); }
    }

    /// <summary>
    /// The task's definition, written by this program and nothing else.
    ///
    /// Every value is a fixed string except the program's path, which goes through the framework's
    /// XML escaping, so a path to the program cannot turn the definition into a different task than
    /// the one this function built.
    /// </summary>
    public static string TaskXml(string exe) =>
$"""
<?xml version="1.0" encoding="UTF-16"?>
<Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
  <RegistrationInfo><Description>BridaZo weekly check: local, read-only, no network.</Description></RegistrationInfo>
  <Triggers><CalendarTrigger><StartBoundary>2026-01-04T12:00:00</StartBoundary><Enabled>true</Enabled><ScheduleByWeek><DaysOfWeek><Sunday/></DaysOfWeek><WeeksInterval>1</WeeksInterval></ScheduleByWeek></CalendarTrigger></Triggers>
  <Principals><Principal id="Author"><LogonType>InteractiveToken</LogonType><RunLevel>LeastPrivilege</RunLevel></Principal></Principals>
  <Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><AllowHardTerminate>true</AllowHardTerminate><StartWhenAvailable>false</StartWhenAvailable><RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable><AllowStartOnDemand>true</AllowStartOnDemand><Enabled>true</Enabled><Hidden>false</Hidden><WakeToRun>false</WakeToRun><ExecutionTimeLimit>PT15M</ExecutionTimeLimit><Priority>7</Priority></Settings>
  <Actions Context="Author"><Exec><Command>{System.Security.SecurityElement.Escape(exe)}</Command><Arguments>scheduled-scan</Arguments></Exec></Actions>
</Task>

""";

    /// <returns>whether the task is now in place, and a plain sentence for the window either way.</returns>
    public static (bool ok, string message) TurnOn()
    {
        if (!NotificationsSupported)
            return (false, "The weekly check with notifications is available on Windows 10 and later.");
        var exe = Environment.ProcessPath;
        if (exe is null || !File.Exists(exe))
            return (false, "BridaZo could not find its own program file.");
        // Refuses to register a task for a renamed or unrelated host program whose file name does
        // not start with BridaZo.
        if (!Path.GetFileName(exe).StartsWith("BridaZo", StringComparison.OrdinalIgnoreCase))
            return (false, "This can only be turned on from the BridaZo program file.");
        var (okPath, why) = PathAllowed(exe);
        if (!okPath) return (false, why);

        // A fresh GUID in the name keeps two attempts from writing the same temporary file.
        var xmlPath = Path.Combine(Path.GetTempPath(), "bridazo-task-" + Guid.NewGuid().ToString("N") + ".xml");
        try
        {
            // Encoding.Unicode writes UTF-16, matching the encoding the XML declaration claims.
            File.WriteAllText(xmlPath, TaskXml(exe), Encoding.Unicode);
            // /F replaces any existing task of the same name, so turning it on again also repairs
            // an edited task.
            var r = Pnp.Run("schtasks.exe", $"/Create /TN \"{TaskName}\" /XML \"{xmlPath}\" /F", 30_000);
            return r.Code == 0
                ? (true, "Turned on: BridaZo will check once a week (Sundays at 12:00, while you are signed in).")
                : (false, "Windows did not create the task: " + r.Out.Trim());
        }
        finally { try { File.Delete(xmlPath); } catch { } }
    }

    public static (bool ok, string message) TurnOff()
    {
        // Reports success when there is nothing to remove, so TurnOff can be called repeatedly.
        if (!IsOn()) return (true, "The weekly check was already off.");
        var r = Pnp.Run("schtasks.exe", $"/Delete /TN \"{TaskName}\" /F", 30_000);
        return r.Code == 0 ? (true, "Turned off. The task was removed.") : (false, "Windows did not remove the task: " + r.Out.Trim());
    }
}
