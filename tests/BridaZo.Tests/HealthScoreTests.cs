/*
 * Tests HealthScore.Compute. It takes a HealthInputs record whose factors may each be left out and
 * subtracts points for each factor measured. It reports the issues, how many of the seven factors
 * were measured, and whether that is enough to be meaningful.
 */
using RainCleaner.Core.Health;

namespace BridaZo.Tests;

public class HealthScoreTests
{
    [Fact]
    public void Compute_takes_each_measured_factor_off_the_score()
    {
        var report = HealthScore.Compute(new HealthInputs(SystemDriveUsedFraction: 0.93, DriverUpdates: 2, ProtectionOn: false));

        // Worked case: 93% used costs 15, protection off 10 and two driver updates 6, giving 69.
        // The expected issue order differs from the argument order.
        Assert.Equal(100 - 15 - 6 - 10, report.Score);
        Assert.Equal([HealthIssueKind.DiskFull, HealthIssueKind.ProtectionOff, HealthIssueKind.DriverUpdates], report.Issues.Select(i => i.Kind));
        Assert.Equal(3, report.Measured);
        Assert.True(report.IsMeaningful);
    }

    /// <summary>
    /// Thresholds are inclusive: 10 GiB of cleanable data costs 15, 2 GiB costs 10 and exactly 500
    /// MiB costs 5, while one byte under that costs nothing.
    /// </summary>
    [Theory]
    [InlineData("disk", 0.95, 25)]
    [InlineData("disk", 0.8, 5)]
    [InlineData("clean", 10737418240, 15)]
    [InlineData("clean", 2147483648, 10)]
    [InlineData("clean", 524288000, 5)]
    [InlineData("clean", 524287999, 0)]
    [InlineData("updates", 9, 15)]
    [InlineData("devices", 1, 5)]
    [InlineData("devices", 4, 15)]
    [InlineData("startup", 8, 10)]
    [InlineData("startup", 4, 5)]
    [InlineData("drive", 2, 25)]
    [InlineData("drive", 1, 10)]
    public void Each_factor_costs_the_points_of_the_highest_threshold_it_reaches(string factor, double value, int points)
    {
        // The double argument is cast to each factor's type; the byte counts used here are whole
        // numbers a double holds exactly.
        var inputs = factor switch
        {
            "disk" => new HealthInputs(SystemDriveUsedFraction: value),
            "clean" => new HealthInputs(CleanableBytes: (long)value),
            "updates" => new HealthInputs(DriverUpdates: (int)value),
            "devices" => new HealthInputs(DevicesWithoutDriver: (int)value),
            "startup" => new HealthInputs(StartupCandidates: (int)value),
            _ => new HealthInputs(WorstDriveHealth: (int)value),
        };

        Assert.Equal(100 - points, HealthScore.Compute(inputs).Score);
    }

    [Fact]
    public void Every_factor_at_its_worst_clamps_the_score_at_zero()
    {
        // The positional arguments fill all seven factors at their worst. Their costs add up to
        // more than 100, so the score clamps at 0 with 7 issues and 7 measured.
        var report = HealthScore.Compute(new HealthInputs(0.99, 20L << 30, 9, 9, 9, false, 2));

        Assert.Equal((0, 7, 7), (report.Score, report.Issues.Count, report.Measured));
    }

    [Fact]
    public void A_clean_measurement_counts_as_measured_but_two_are_not_meaningful()
    {
        // Zero updates and protection on cost nothing but count as measured; two of the seven is
        // not enough to be meaningful.
        var report = HealthScore.Compute(new HealthInputs(DriverUpdates: 0, ProtectionOn: true));

        Assert.Equal((100, 2, 7), (report.Score, report.Measured, report.Total));
        Assert.Empty(report.Issues);
        Assert.False(report.IsMeaningful);
    }
}
