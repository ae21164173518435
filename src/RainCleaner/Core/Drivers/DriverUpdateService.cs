using System.Diagnostics;
using System.Management;

namespace RainCleaner.Core.Drivers;

/// <summary>What makes a driver update undoable: the saved copies of drivers and System Restore.</summary>
public sealed class DriverUpdateService
{
    /// <summary>Where copies of the drivers are saved before an update, one subfolder a copy.</summary>
    public string BackupRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RainCleaner", "DriverBackups");

    /// <summary>The restore points Windows keeps, newest first. Empty when System Restore cannot be read.</summary>
    public static List<RestorePoint> ListRestorePoints()
    {
        var list = new List<RestorePoint>();
        try
        {
            using var search = new ManagementObjectSearcher(@"root\default", "SELECT SequenceNumber, Description, CreationTime FROM SystemRestore");
            foreach (ManagementBaseObject o in search.Get())
            {
                var created = o["CreationTime"] is string t && t.Length > 0 ? ManagementDateTimeConverter.ToDateTime(t) : DateTime.MinValue;
                list.Add(new RestorePoint(Convert.ToInt64(o["SequenceNumber"]), o["Description"] as string ?? "", created));
            }
        }
        catch { }
        return list.OrderByDescending(p => p.SequenceNumber).ToList();
    }

    /// <summary>
    /// Starts a restore to the point with <paramref name="sequenceNumber"/>; Windows restarts to
    /// finish it. True when the restore was started.
    /// </summary>
    public static bool RestoreTo(long sequenceNumber)
    {
        try
        {
            var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
            var powershell = Path.Combine(system, "WindowsPowerShell", "v1.0", "powershell.exe");
            using var p = Process.Start(new ProcessStartInfo(File.Exists(powershell) ? powershell : "powershell.exe",
                $"-NoProfile -NonInteractive -Command \"Restore-Computer -RestorePoint {sequenceNumber} -Confirm:$false\"")
            { UseShellExecute = false, CreateNoWindow = true });
            if (p is null) return false;
            p.WaitForExit(120_000);
            return p.HasExited && p.ExitCode == 0;
        }
        catch { return false; }
    }
}
