using System.IO;
using System.Text.Json;

namespace BridaZo.App.Tools;

/// <summary>
/// Serialized as-is to watch.json. Times are round-trip ("o") UTC strings, and the dictionaries are
/// keyed by device instance id.
/// </summary>
public sealed class WatchRecord
{
    public string OperationId { get; set; } = "";
    public string Time { get; set; } = "";
    public string ExpiresUtc { get; set; } = "";
    public string Reason { get; set; } = "";
    public string BackupFolder { get; set; } = "";
    public Dictionary<string, string> Before { get; set; } = new(); // instance id -> version
    public Dictionary<string, string> PrevInf { get; set; } = new(); // instance id -> oemNN.inf loaded
    public Dictionary<string, string> PrevPackage { get; set; } = new(); // instance id -> DRIVERSTORE folder
    public List<string> HealthyBefore { get; set; } = new();
    public List<string> InfsBefore { get; set; } = new();
}

public sealed record WatchFinding(string Device, string InstanceId, string Before, string After, int ProblemCode, string Class);

/// <summary>
/// After a driver is installed, write down which devices were healthy and what each was running,
/// so Windows can be asked to put it all back if the update breaks something.
/// </summary>
public static class Watchdog
{
    /// <summary>
    /// A record armed at 10:00 UTC one day is discarded by Load from 10:00 UTC two days later.
    /// </summary>
    static readonly TimeSpan Lifetime = TimeSpan.FromHours(48);

    /// <summary>
    /// There is one file per machine, so each Arm replaces the previous baseline.
    /// </summary>
    static string PathOf => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BridaZo", "watch.json");

    public static void Arm(string reason, string backupFolder)
    {
        try
        {
            var dev = Pnp.Devices();
            var drv = Pnp.Drivers();
            // When an instance id has several driver rows, the first row's version is kept. Rows
            // without an id are left out.
            var rec = new WatchRecord
            {
                OperationId = Guid.NewGuid().ToString("N"),
                Time = DateTime.UtcNow.ToString("o"),
                ExpiresUtc = (DateTime.UtcNow + Lifetime).ToString("o"),
                Reason = reason,
                BackupFolder = backupFolder,
                Before = drv.Where(d => d.InstanceId.Length > 0).GroupBy(d => d.InstanceId).ToDictionary(g => g.Key, g => g.First().Version),
                HealthyBefore = dev.Where(d => d.ProblemCode == 0).Select(d => d.InstanceId).ToList(),
                InfsBefore = drv.Select(d => d.InfName).Where(i => i.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            };
            // What to put back. instanceId -> the Windows name of the package it was running
            // ("oem7.inf"), and where that package's files actually are (FileRepository folder).
            foreach (var d in drv.Where(d => d.InstanceId.Length > 0 && d.InfName.StartsWith("oem", StringComparison.OrdinalIgnoreCase)))
            {
                rec.PrevInf[d.InstanceId] = d.InfName;
                var folder = Pnp.DriverStoreFolderOf(d.InfName);
                // If the package folder is not found, the device keeps its PrevInf entry but gets
                // no PrevPackage entry, and Rollback then skips it.
                if (folder is not null) rec.PrevPackage[d.InstanceId] = folder;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf)!);
            // The record is written to a temporary file and then moved over the old one, so an
            // interrupted write leaves the previous record intact instead of a truncated file.
            var tmp = PathOf + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(rec));
            File.Move(tmp, PathOf, overwrite: true);
        }
        catch { /* never let bookkeeping fail the actual install */ }
    }

    /// <summary>The live record, or null if there is none or it has expired.</summary>
    public static WatchRecord? Load()
    {
        try
        {
            if (!File.Exists(PathOf)) return null;
            var rec = JsonSerializer.Deserialize<WatchRecord>(File.ReadAllText(PathOf));
            if (rec is null) return null;
            // RoundtripKind keeps the UTC kind written by "o". An expiry that does not parse is
            // treated as expired, and the file is deleted.
            if (!DateTime.TryParse(rec.ExpiresUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var exp) || DateTime.UtcNow > exp.ToUniversalTime())
            {
                Clear();
                return null; // a baseline that has outlived its usefulness is worse than none
            }
            return rec;
        }
        catch { return null; }
    }

    public static void Clear() { try { File.Delete(PathOf); } catch { } }

    /// <summary>
    /// Devices that were healthy at the baseline and are not now, with the driver version recorded
    /// then and the one they have now.
    /// </summary>
    public static List<WatchFinding> Check(WatchRecord rec)
    {
        var healthy = new HashSet<string>(rec.HealthyBefore, StringComparer.OrdinalIgnoreCase);
        var drivers = Pnp.Drivers().GroupBy(d => d.InstanceId).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Only devices that were healthy at the baseline and now carry a problem code are
        // reported. Devices already failing then, or added since, never appear.
        return Pnp.Devices()
            .Where(d => d.ProblemCode != 0 && healthy.Contains(d.InstanceId))
            .Select(d => new WatchFinding(
                d.Name,
                d.InstanceId,
                rec.Before.TryGetValue(d.InstanceId, out var b) ? b : "",
                drivers.TryGetValue(d.InstanceId, out var dr) ? dr.Version : "",
                d.ProblemCode,
                drivers.TryGetValue(d.InstanceId, out var dc) ? dc.Class : d.Class))
            .ToList();
    }

    /// <summary>
    /// Puts the previous driver packages back.
    /// </summary>
    public static (bool ok, string message) Rollback(WatchRecord rec)
    {
        if (!Pnp.ModernPnpUtil)
            return (false, "On this Windows the restore is manual: use Device Manager → the device → Driver → Roll Back Driver, or System Restore.");
        if (!Directory.Exists(rec.BackupFolder))
            return (false, "The saved copy of the old drivers is no longer there.");

        // Checked again now, so only devices still failing at rollback time are touched.
        var broken = Check(rec);
        if (broken.Count == 0) return (true, "Nothing needs restoring.");

        var unsafeList = broken.Where(f => !Pnp.IsSafeToRollBack(f.Class)).ToList();
        var safeList = broken.Where(f => Pnp.IsSafeToRollBack(f.Class)).ToList();
        // When every failing device is in an unsafe class, nothing is changed at all.
        if (safeList.Count == 0)
            return (false, $"These devices ({string.Join(", ", unsafeList.Take(3).Select(m => m.Device))}) are network, storage or system devices, so they are not restored automatically — a wrong swap could cut the connection or stop the PC from starting. Use the restore point or the saved copy manually.");

        var skipped = new List<string>();
        int restored = 0;
        // This snapshot is taken before the loop, so "current" below is the package each device
        // had before any rollback step.
        var driverByInstance = Pnp.Drivers()
            .GroupBy(d => d.InstanceId)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // The only package deleted here is a third-party one absent from InfsBefore, so packages
        // that existed at the baseline stay in the store.
        foreach (var f in safeList)
        {
            if (!rec.PrevPackage.TryGetValue(f.InstanceId, out var dirName)
                || !rec.PrevInf.TryGetValue(f.InstanceId, out var _))
            {
                skipped.Add(f.Device + ": no earlier third-party package was recorded");
                continue;
            }
            // FileRepository by folder name (see DriverStoreFolderOf)
            string backupInf = Directory.Exists(Path.Combine(rec.BackupFolder, dirName))
                ? Directory.GetFiles(Path.Combine(rec.BackupFolder, dirName), "*.inf").FirstOrDefault() : null;
            if (backupInf is null) { skipped.Add(f.Device + ": the old package is not in the saved copy"); continue; }
            // 600000 ms is a ten-minute limit. Exit code 3010 (success, restart required) counts
            // as staged.
            var (rc, _) = Pnp.Run("pnputil.exe", $"/add-driver \"{backupInf}\"", 600000);
            if (rc != 0 && rc != 3010) { skipped.Add(f.Device + ": the old package could not be staged"); continue; }
            // Remove the third-party copy that replaced it.
            if (driverByInstance.TryGetValue(f.InstanceId, out var current)
                && current.InfName.StartsWith("oem", StringComparison.OrdinalIgnoreCase)
                && !rec.InfsBefore.Contains(current.InfName, StringComparer.OrdinalIgnoreCase))
                Pnp.DeleteDriver(current.InfName);
            Pnp.AddDriver(backupInf);
            restored++;
        }
        // Staging the old package is only half the job: without this pass the device keeps the
        // package it was ranked to first.
        if (Pnp.HasDeviceCommands) Pnp.Run("pnputil.exe", "/scan-devices", 600000);
        var still = Check(rec).Where(f => Pnp.IsSafeToRollBack(f.Class)).ToList(); // only the devices this action can actually move
        string note = unsafeList.Count > 0 ? $" Network/storage/system devices ({string.Join(", ", unsafeList.Take(2).Select(m => m.Device))}) were left alone on purpose." : "";
        // restored counts devices whose old package was staged, not devices confirmed working
        // again.
        if (still.Count > 0)
            return (false, $"The previous package was restored for {restored} device(s), but Windows still reports a problem with {string.Join(", ", still.Take(2).Select(s => s.Device))}. Windows decides which matching driver ranks best, so it may have kept the newer one. Try Windows Update or the restore point.{note}" + (skipped.Count > 0 ? " " + string.Join("; ", skipped) : ""));
        return (true, $"The previous drivers were put back for {restored} device(s). Restart the PC to finish.{note}" + (skipped.Count > 0 ? " " + string.Join("; ", skipped) : ""));
    }
}
