using System.IO;
using RainCleaner.Core;
using RainCleaner.Core.Drivers;
using BridaZo.App.Oem;
using BridaZo.App.Tools;

namespace BridaZo.App.Engine;

/// <summary>
/// The whole update job: restore point, driver copy, then each driver from Windows Update and each update pack.
/// Every update has its own answer; one that fails never stops the rest.
/// </summary>
public static class DriverUpdater
{
    public sealed record Summary(int Installed, int Failed, bool RestartNeeded,
        bool RestorePoint, string? BackupFolder, string? Error);

    public static async Task<Summary> RunAsync(IReadOnlyList<UpdateItem> items,
        Action<string> status, Action<double> overall, CancellationToken ct = default)
    {
        foreach (var i in items) { i.State = ItemState.Waiting; i.Note = ""; }

        if (!OemInstaller.IsAdministrator())
            return Fail(items, "BridaZo needs administrator rights to install drivers. Close it and open it again, then allow it when Windows asks.");

        // The two things that make "undo" possible. If neither can be made, nothing is installed.
        status("Creating a restore point…"); overall(0.02);
        var (rp, why) = await Task.Run(() => Tools.RestorePoint.Ensure("Before BridaZo update"), ct);
        if (!rp)
        {
            status("Turning on System Protection for the system drive…");
            // System Protection is turned on only after a first attempt fails, and a second
            // restore point is tried only if turning it on worked.
            if (await Task.Run(EnableSystemProtection, ct))
            {
                HistoryLog.Add("System Protection", "Turned on for the system drive so a restore point could be made before updating drivers.");
                (rp, why) = await Task.Run(() => Tools.RestorePoint.Ensure("Before BridaZo update"), ct);
            }
        }

        status("Saving a copy of the current drivers…"); overall(0.08);
        var backups = new DriverUpdateService().BackupRoot;
        var folder = Path.Combine(backups, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        // Only an export that has at least one third-party (oem*.inf) driver to save counts as a
        // copy; with none, backupOk stays false and no export is attempted.
        var backupOk = await Task.Run(() => Pnp.Drivers(), ct) is var all && all.Any(d => d.InfName.StartsWith("oem", StringComparison.OrdinalIgnoreCase));
        if (backupOk)
        {
            backupOk = (await Task.Run(() => Pnp.ExportDrivers(folder), ct)).ok;
        }
        // Either safeguard alone is enough to go on; only when both are missing is the job
        // refused, and the restore point's reason is passed on.
        if (!rp && !backupOk)
            return Fail(items, "Neither a restore point nor a copy of the current drivers could be made, "
                             + "so nothing was installed. " + why);

        // From here the watchdog knows an update is running and where the old drivers were saved.
        Watchdog.Arm("BridaZo update", backupOk ? folder : "");

        int done = 0, failed = 0; bool restart = false;
        var wu = items.Where(i => i.WuUpdate != null).ToList();
        var packs = items.Where(i => i.Pack != null).ToList();
        // total is at least 1 so the progress maths never divides by zero on an empty list; an
        // item with neither a Windows Update nor a pack still counts toward total, so progress may
        // stop short of 1 until the final call.
        int total = Math.Max(1, items.Count), n = 0;

        // Windows Update downloads and installs one driver at a time, under a lock shared with other driver installs.
        foreach (var item in wu)
        {
            ct.ThrowIfCancellationRequested();
            status("Updating " + item.Device + "…");
            var (ok, needReboot, note) = await Task.Run(() => InstallFromWindowsUpdate(item), ct);
            item.State = ok ? ItemState.Done : ItemState.Failed; item.Note = note;
            if (ok) done++; else failed++;
            restart |= needReboot;
            // Setup takes the first 10% and the updates share the other 90%: with 4 items, the
            // second one finished reports 0.1 + 0.9 × 2 / 4 = 0.55.
            overall(0.1 + 0.9 * (++n) / total);
        }

        // Update packs run the maker's own installer; each one that succeeds needs a restart.
        foreach (var item in packs)
        {
            ct.ThrowIfCancellationRequested();
            item.State = ItemState.Downloading;
            var (ok, note) = await OemInstaller.InstallAsync(item.Pack!,
                s => { status(s); if (s.StartsWith("Installing")) item.State = ItemState.Installing; },
                p => overall(0.1 + 0.9 * (n + p * 0.6) / total), ct);
            item.State = ok ? ItemState.Done : ItemState.Failed;
            item.Note = ok ? "Restart the PC to finish." : note;
            if (ok) { done++; restart = true; } else failed++;
            overall(0.1 + 0.9 * (++n) / total);
        }

        HistoryLog.Add("Update drivers", $"{done} updated, {failed} not installed{(restart ? ", restart needed" : "")}"
            + (rp ? ". Restore point ready." : "") + (backupOk ? " Copy of the old drivers: " + folder : ""));
        overall(1);
        return new Summary(done, failed, restart, rp, backupOk ? folder : null, null);
    }

    static Summary Fail(IReadOnlyList<UpdateItem> items, string why)
    {
        // Items go back to Ready, not Waiting, because nothing was attempted.
        foreach (var i in items) i.State = ItemState.Ready;
        HistoryLog.Add("Update not started", why);
        return new Summary(0, 0, false, false, null, why);
    }

    /// <summary>Installs one pending Windows Update for a driver, reusing the session the scan left open.</summary>
    static (bool ok, bool restart, string note) InstallFromWindowsUpdate(UpdateItem item)
    {
        // The named mutex is machine-wide (Global\), so installs from other sessions or processes
        // wait here too; an abandoned one still counts as held.
        using var gate = new Mutex(false, @"Global\BridaZo.DriverInstall");
        bool held;
        try { held = gate.WaitOne(TimeSpan.FromMinutes(10)); }
        catch (AbandonedMutexException) { held = true; }
        // After ten minutes of waiting the driver is reported as failed instead of blocking the
        // whole job.
        if (!held) return (false, false, "Another driver install is still running.");

        try
        {
            dynamic session = DriverScan.Session ?? throw new InvalidOperationException("Scan again, then update.");
            dynamic u = item.WuUpdate!;

            // A driver comes with the maker's licence; without agreeing, the install is skipped by Windows.
            try { if (!(bool)u.EulaAccepted) u.AcceptEula(); } catch { }

            // The update Windows should install, the way a Windows Update client assembles the job.
            dynamic coll = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.UpdateColl")!)!;
            coll.Add(u);

            item.State = ItemState.Downloading;
            dynamic dl = session.CreateUpdateDownloader();
            dl.Updates = coll;
            dynamic dr = dl.Download();
            // Result codes 2 and 3 are both accepted, so a partly successful download still goes
            // on to install.
            int dres = (int)dr.ResultCode;      // 2 or 3 counts as downloaded
            if (dres is not 2 and not 3)
                return (false, false, "Windows Update could not download it. Try again later.");

            item.State = ItemState.Installing;
            dynamic inst = session.CreateUpdateInstaller();
            try { inst.AllowSourcePrompts = false; } catch { }
            inst.Updates = coll;
            dynamic ir = inst.Install();
            // The collection holds one update, so index 0 is always this driver's own result.
            int res = (int)ir.GetUpdateResult(0).ResultCode;        // 2 or 3 counts as installed
            bool restart = false;
            try { restart = (bool)ir.RebootRequired; } catch { }
            if (res is not 2 and not 3)
                return (false, false, "Windows did not install it (result " + res + ").");
            return (true, restart, restart ? "Restart the PC to finish." : "");
        }
        catch (Exception ex)
        {
            App.Log("WU install failed: " + ex);
            return (false, false, "Windows Update reported an error: " + ex.Message.Split('\n')[0]);
        }
        finally
        {
            // ReleaseMutex throws when this thread does not own the mutex; the catch keeps the
            // finally from hiding the real result.
            try { gate.ReleaseMutex(); } catch { }
        }
    }

    /// <summary>Turns System Protection on for the system drive so a restore point can be made.</summary>
    static bool EnableSystemProtection()
    {
        var root = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:") + "\\";
        // Single quotes are doubled and double quotes removed so the drive path cannot break out
        // of the PowerShell command; exit code 0 within two minutes counts as success.
        return Pnp.Run(Pnp.PowerShell(),
            "-NoProfile -NonInteractive -Command \"Enable-ComputerRestore -Drive '" + root.Replace("'", "''").Replace("\"", "") + "'\"", 120000).Code == 0;
    }
}
