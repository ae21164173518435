namespace BridaZo.App.Tools;

/// <summary>
/// What the health check card shows: the score with its label and reasons, the devices Windows
/// reports a problem for, the Windows drive's root with its free and total bytes (null when it
/// cannot be read), and the newest restore point with its age (null when there is none).
/// </summary>
public sealed record HealthCheckReport(
    HealthResult Health, List<DeviceProblem> Problems,
    string WindowsDrive, long? FreeBytes, long? TotalBytes,
    DateTime? NewestRestorePoint, TimeSpan? RestorePointAge);
