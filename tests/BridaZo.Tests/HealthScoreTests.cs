using RainCleaner.Core.Health;

namespace BridaZo.Tests;

public class HealthScoreTests
{
    [Fact]
    public void Compute_takes_each_measured_factor_off_the_score()
    {
        var report = HealthScore.Compute(new HealthInputs(SystemDriveUsedFraction: 0.93, DriverUpdates: 2, ProtectionOn: false));

        Assert.Equal(100 - 15 - 6 - 10, report.Score);
        Assert.Equal([HealthIssueKind.DiskFull, HealthIssueKind.ProtectionOff, HealthIssueKind.DriverUpdates], report.Issues.Select(i => i.Kind));
        Assert.Equal(3, report.Measured);
        Assert.True(report.IsMeaningful);
    }
}
