using RainCleaner.Core.Drivers;

namespace BridaZo.App.Tools;

/// <summary>
/// The "Run health check" button: the drivers, the statuses Windows reports, free space on the
/// Windows drive and the newest restore point, read together. Nothing is changed.
/// </summary>
public static class HealthCheck
{
    /// <summary>
    /// Reads the PC (WMI, and PowerShell for the restore point) and scores it with
    /// <see cref="Health.Compute"/> as the device list does: signed and worth-a-look counts from the
    /// installed drivers, problem devices from Plug and Play.
    /// </summary>
    public static HealthCheckReport Run()
    {
        var drivers = DriverInventory.Read();
        var problems = Pnp.Devices().Where(d => d.ProblemCode != 0).ToList();
        var health = Health.Compute(drivers.Count, drivers.Count(d => !d.IsSigned), drivers.Count(d => d.WorthReviewing), problems.Count,
            drivers.Any(d => d.DeviceName.Contains("Basic Display", StringComparison.OrdinalIgnoreCase)));
        var (drive, free, total) = WindowsDrive();
        var newest = RestorePoint.Newest();
        return new HealthCheckReport(health,
            problems.Select(d => { var (title, text, _) = Pnp.Explain(d.ProblemCode); return new DeviceProblem(d, title, text); }).ToList(),
            drive, free, total, newest, DateTime.Now - newest);
    }

    /// <summary>The root of %SystemRoot%'s drive with its free and total bytes; nulls when it cannot be read.</summary>
    private static (string Drive, long? Free, long? Total) WindowsDrive()
    {
        var root = Path.GetPathRoot(Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows") ?? "";
        try
        {
            var drive = new DriveInfo(root);
            return (root, drive.AvailableFreeSpace, drive.TotalSize);
        }
        catch { return (root, null, null); }
    }
}
