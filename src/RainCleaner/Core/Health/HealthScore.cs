/*
 * Starts from 100 and subtracts penalty points for each issue found in the readings. Every
 * non-null input counts as one measured factor, even when it adds no issue. Null inputs are
 * skipped, so an unmeasured factor never lowers the score.
 */
namespace RainCleaner.Core.Health;

/// <summary>
/// One score from 0 to 100 from fresh readings of the system. Only the readings taken count;
/// the report shows how many factors of the total were measured.
/// </summary>
public static class HealthScore
{
    public static HealthReport Compute(HealthInputs i)
    {
        var issues = new List<HealthIssue>();
        int measured = 0;

        if (i.SystemDriveUsedFraction is { } used)
        {
            measured++;
            // Thresholds are checked from the highest down, so a used fraction of 0.92 costs 15
            // points, and the issue carries the rounded percentage, 92.
            int p = used >= 0.95 ? 25 : used >= 0.9 ? 15 : used >= 0.8 ? 5 : 0;
            if (p > 0) issues.Add(new HealthIssue(HealthIssueKind.DiskFull, p, (long)Math.Round(used * 100)));
        }
        if (i.CleanableBytes is { } cleanable)
        {
            measured++;
            // Cleanable space of 10 GB or more costs 15 points, while 3 GB falls in the 2 GB band
            // and costs 10.
            int p = cleanable >= 10L * GB ? 15 : cleanable >= 2L * GB ? 10 : cleanable >= 500L * MB ? 5 : 0;
            if (p > 0) issues.Add(new HealthIssue(HealthIssueKind.Cleanable, p, cleanable));
        }
        if (i.DriverUpdates is { } updates)
        {
            measured++;
            // Each update costs three points, capped at 15, so six updates still cost 15.
            if (updates > 0) issues.Add(new HealthIssue(HealthIssueKind.DriverUpdates, Math.Min(updates * 3, 15), updates));
        }
        if (i.DevicesWithoutDriver is { } devices)
        {
            measured++;
            if (devices > 0) issues.Add(new HealthIssue(HealthIssueKind.DevicesWithoutDriver, Math.Min(devices * 5, 15), devices));
        }
        if (i.StartupCandidates is { } startup)
        {
            measured++;
            int p = startup >= 8 ? 10 : startup >= 4 ? 5 : 0;
            if (p > 0) issues.Add(new HealthIssue(HealthIssueKind.StartupLoad, p, startup));
        }
        if (i.ProtectionOn is { } protection)
        {
            measured++;
            if (!protection) issues.Add(new HealthIssue(HealthIssueKind.ProtectionOff, 10, 0));
        }
        if (i.WorstDriveHealth is { } health)
        {
            measured++;
            // Any value of 2 or above counts as bad, and negative values cost nothing.
            int p = health >= 2 ? 25 : health == 1 ? 10 : 0;
            if (p > 0) issues.Add(new HealthIssue(HealthIssueKind.DriveHealth, p, health));
        }

        // Penalties can total up to 115, so the clamp keeps the score at 0 rather than letting it
        // go negative.
        int score = Math.Clamp(100 - issues.Sum(x => x.Points), 0, 100);
        // Issues are listed worst first by points.
        return new HealthReport(score, issues.OrderByDescending(x => x.Points).ToList(), measured, TotalFactors);
    }

    private const int TotalFactors = 7;
    private const long MB = 1L << 20, GB = 1L << 30;
}
