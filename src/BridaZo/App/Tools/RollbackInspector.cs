/*
 * Builds a per-device roll-back report from data already on disk, without trying a rollback. Read
 * collects the installed drivers, up to ten Passport folders, the newest restore point and the
 * Watchdog record, then passes them all to Evaluate. Evaluate builds a row for each driver whose
 * INF name starts with "oem". Each row carries the first matching Passport's version, date and
 * comparison with the current version, plus whether the Watchdog record covers the device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BridaZo.App.Tools;

/// <summary>
/// Plain-language answers to "what can I roll back?", per device, from what BridaZo
/// already knows. Windows keeps no queryable previous-driver copy, so this tool never
/// claims one exists — it says which device is the roll-back candidate, points at the
/// Windows "Roll Back Driver" button, and reports the Passport and Watchdog data it has.
/// </summary>
public sealed record RollbackRow(
    string Device, string Class, string CurrentVersion, string PassportVersion,
    string PassportWhen, string PassportState, string WindowsBackup, bool ProtectedUpdateCopy);

public sealed class RollbackReport
{
    public string Schema { get; set; } = "bridazo.rollback-inspector/1";
    public string Generated { get; set; } = "";
    public string WindowsRollbackNote { get; set; } =
        "Windows may have a previous driver available. Open Device Manager, the device's "
        + "Properties, the Driver tab: 'Roll Back Driver' is available only when Windows "
        + "has one. BridaZo does not try a rollback to find out.";
    public List<RollbackRow> Rows { get; set; } = new();
    /// <summary>
    /// False only when RestorePoint.Newest threw, so an empty NewestRestorePoint with this true
    /// means no point was found rather than an unknown state.
    /// </summary>
    public bool SystemRestoreKnown { get; set; }
    public string NewestRestorePoint { get; set; } = "";
    public List<string> PassportsFound { get; set; } = new();
    public string ProtectedUpdate { get; set; } = "";
}

public static class RollbackInspector
{
    public static RollbackReport Evaluate(List<PnpDriver> drivers,
                                          List<(string Id, PassportManifest M)> passports,
                                          WatchRecord? watch, DateTime? newestRestorePoint,
                                          bool restoreKnown)
    {
        var report = new RollbackReport
        {
            Generated = DateTime.UtcNow.ToString("o"),
            SystemRestoreKnown = restoreKnown,
            NewestRestorePoint = newestRestorePoint.HasValue ? newestRestorePoint.Value.ToString("yyyy-MM-dd HH:mm") : "",
            PassportsFound = passports.Select(p => p.Id).ToList(),
            ProtectedUpdate = watch == null ? ""
                : $"A protected update from {watch.Time} saved copies of {watch.PrevPackage.Count} package(s) in {watch.BackupFolder}."
        };
        // Drivers whose INF name does not begin with "oem" (any case) get no row, and rows are
        // sorted by class, then by device name.
        foreach (var d in drivers.Where(x => x.InfName.StartsWith("oem", StringComparison.OrdinalIgnoreCase))
                                 .OrderBy(x => x.Class).ThenBy(x => x.DeviceName))
        {
            // Which Passport knew this device?
            string pVersion = "", pWhen = "", pState = "None";
            foreach (var (_, m) in passports)
            {
                // A recorded instance ID must match exactly, ignoring case. Only entries without
                // one fall back to an exact, case-sensitive device name and class match, and then
                // only if a hardware ID was recorded.
                var match = m.Drivers.FirstOrDefault(x =>
                    (x.InstanceId.Length > 0 && x.InstanceId.Equals(d.InstanceId, StringComparison.OrdinalIgnoreCase))
                    || (x.InstanceId.Length == 0 && x.HardwareId.Length > 0 && x.Device == d.DeviceName && x.Class == d.Class));
                if (match == null) continue;
                pVersion = match.Version;
                // Keeps the first ten characters of Created, the date part of an ISO-style
                // timestamp. Shorter text gives an empty date.
                pWhen = m.Created.Length >= 10 ? m.Created[..10] : "";
                pState = match.Version.Equals(d.Version, StringComparison.OrdinalIgnoreCase)
                         ? "SameAsNow" : "Different";
                // The first Passport in list order that matches wins. Read supplies folders in
                // descending name order.
                break;
            }
            bool inWatch = watch != null && watch.Before.ContainsKey(d.InstanceId);
            report.Rows.Add(new RollbackRow(d.DeviceName, d.Class, d.Version, pVersion, pWhen, pState,
                                            "Cannot determine", inWatch));
        }
        return report;
    }

    public static RollbackReport Read()
    {
        var drivers = Pnp.Drivers();
        // A failure while listing or loading folders is swallowed, and any Passports loaded before
        // it are kept.
        var passports = new List<(string, PassportManifest)>();
        try
        {
            if (Directory.Exists(Passport.DefaultRoot))
                foreach (var dir in Directory.GetDirectories(Passport.DefaultRoot).OrderByDescending(x => x).Take(10))
                {
                    var m = Passport.Load(dir);
                    if (m != null) passports.Add((Path.GetFileName(dir), m));
                }
        }
        catch { }
        // known becomes false only on an exception; a null result with known true means Windows
        // listed no restore point.
        DateTime? rp = null; bool known = true;
        try { rp = RestorePoint.Newest(); } catch { known = false; }
        return Evaluate(drivers, passports, Watchdog.Load(), rp, known);
    }
}
