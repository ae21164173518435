/*
 * Holds the optional readings fed to the health score, and the resulting score, issues and factor
 * counts.
 */
namespace RainCleaner.Core.Health;

public sealed record HealthInputs(
    double? SystemDriveUsedFraction = null,
    long? CleanableBytes = null,
    int? DriverUpdates = null,
    int? DevicesWithoutDriver = null,
    int? StartupCandidates = null,
    bool? ProtectionOn = null,
    int? WorstDriveHealth = null); // 0 = fine, 1 = attention, 2 = bad; null = not measured


public sealed record HealthReport(
    int Score,
    IReadOnlyList<HealthIssue> Issues,
    int Measured,
    int Total)
{
    /// <summary>
    /// Fewer than three measured factors make the score not meaningful.
    /// </summary>
    public bool IsMeaningful => Measured >= 3;
}
