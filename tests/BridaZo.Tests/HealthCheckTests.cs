using System.Text.Json.Nodes;
using BridaZo.App.Tools;

namespace BridaZo.Tests;

[Collection("StandIn")]
public class HealthCheckTests
{
    [Fact]
    public void Health_check_scores_the_sample_pc_and_reports_the_camera_the_windows_drive_and_the_restore_point()
    {
        var m = new StandInMachine();
        // Every driver but the audio one (2023) dated last month, so exactly one is old whatever today's date.
        var file = Path.Combine(m.Folder, "wmi.json");
        var wmi = JsonNode.Parse(File.ReadAllText(file))!;
        foreach (var d in wmi["root\\cimv2"]!["Win32_PnPSignedDriver"]!.AsArray())
            if ((string?)d!["InfName"] != "oem6.inf") d["DriverDate"] = DateTime.Now.AddMonths(-1).ToString("yyyyMMdd") + "000000.000000-000";
        File.WriteAllText(file, wmi.ToJsonString());
        var path = Environment.GetEnvironmentVariable("PATH");
        // The stub folder goes first on PATH so its commands are found before real ones; the colon
        // separator is the Unix one.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(StandInMachine.Repo, "stubs", "bin") + ":" + path);
        m.Enter();
        try
        {
            var report = HealthCheck.Run();

            // 100 − 10 for the broken device − 2 for the old driver = 88.
            Assert.Equal((88, "Good, a few things to look at"), (report.Health.Score, report.Health.Label));
            Assert.Equal(["−10: 1 device(s) Windows reports as not working (see Problems)",
                          "−2: 1 older driver(s) on devices you use directly — old is not wrong, just worth a look"], report.Health.Reasons);
            var problem = Assert.Single(report.Problems);
            Assert.Equal(("Integrated Camera", "No driver installed"), (problem.Device.Name, problem.Title));
            Assert.Equal("/", report.WindowsDrive);
            Assert.True(report.FreeBytes > 0 && report.FreeBytes <= report.TotalBytes);
            // The restore point is stored in UTC and is expected back in local time.
            var newest = new DateTime(2026, 11, 15, 10, 15, 0, DateTimeKind.Utc).ToLocalTime();
            Assert.Equal(newest, report.NewestRestorePoint);
            // The age is taken inside Run, before this line reads the clock. It is therefore at
            // most Now − newest, and the one-minute margin covers how long Run took.
            Assert.InRange(report.RestorePointAge!.Value, DateTime.Now - newest - TimeSpan.FromMinutes(1), DateTime.Now - newest);
        }
        finally
        {
            StandInMachine.Leave();
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(m.Folder, true);
        }
    }
}
