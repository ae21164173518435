/*
 * Tests the command line by running the built program as a child process through BridaZoProgram
 * and checking exit codes, output and written files. It checks version and help output, exit code
 * 2 for wrong arguments, passport-diff's JSON, and install-cli writing and guarding its launcher.
 * SelfTest and PassportDiff.Compare are also called in process.
 */
using System.Text.Json;
using BridaZo.App;

namespace BridaZo.Tests;

public class CliTests
{
    [Fact]
    public void Selftest_has_no_failing_check()
    {
        var report = SelfTest.Run();
        // The report is the failure message, so a failing run shows which check failed.
        Assert.True(!report.Contains("FAIL"), report);
    }

    [Fact]
    public void Version_prints_the_version_the_window_title_shows()
    {
        var (code, output, _) = BridaZoProgram.Run("version");
        Assert.Equal(0, code);
        Assert.Equal("2.2.0", output.Trim());
    }

    [Fact]
    public void Help_lists_every_command()
    {
        var (code, output, _) = BridaZoProgram.Run("help");
        Assert.Equal(0, code);
        foreach (var command in new[] { "scan", "devices", "security-audit", "explain", "rollback-inspector", "passport-diff", "install-cli" })
            Assert.Contains("BridaZo.exe " + command, output);
    }

    [Theory]
    [InlineData]
    [InlineData("passport-diff", "only-one")]
    [InlineData("scan", "--json")]
    [InlineData("schedule", "sideways")]
    public void Wrong_arguments_exit_with_2(params string[] args)
    {
        Assert.Equal(2, BridaZoProgram.Run(args).Code);
    }

    [Fact]
    public void Passport_diff_reports_what_changed_between_two_passports()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Writes a passport.json with one Wi-Fi driver at the given version and the given problem
        // list into a new folder, and returns that folder.
        string Write(string name, string version, params string[] problems)
        {
            var folder = Directory.CreateDirectory(Path.Combine(dir, name)).FullName;
            File.WriteAllText(Path.Combine(folder, "passport.json"), JsonSerializer.Serialize(new
            {
                Created = "2026-01-01T00:00:00Z",
                Drivers = new[] { new { Device = "Wi-Fi", Class = "NET", Provider = "Intel", Version = version, Date = "2025-01-01", Inf = "oem3.inf", HardwareId = "PCI\\VEN_8086&DEV_2725", InstanceId = "PCI\\VEN_8086&DEV_2725\\1" } },
                Problems = problems,
            }));
            return folder;
        }
        var json = Path.Combine(dir, "diff.json");

        // The driver goes from 22.0.1 to 23.1.0 and a camera problem appears; stderr is the
        // failure message.
        var (code, _, err) = BridaZoProgram.Run("passport-diff", Write("before", "22.0.1"), Write("after", "23.1.0", "Camera (code 28)"), "--json", json);

        Assert.True(code == 0, err);
        var diff = JsonDocument.Parse(File.ReadAllText(json)).RootElement;
        // "a" holds the first folder's name, not its full path.
        Assert.Equal("before", diff.GetProperty("a").GetString());
        var items = diff.GetProperty("items").EnumerateArray().Select(i => (i.GetProperty("kind").GetString(), i.GetProperty("detail").GetString())).ToList();
        Assert.Contains(items, i => i.Item1 == "VersionChanged" && i.Item2!.Contains("22.0.1") && i.Item2.EndsWith("(newer)"));
        Assert.Contains(items, i => i.Item1 == "ProblemAppeared");
    }

    [Fact]
    public void Passport_diff_summary_names_a_windows_change()
    {
        // Only the Windows version differs between the two passports.
        var diff = BridaZo.App.Tools.PassportDiff.Compare(new() { Windows = "10.0.22631" }, new() { Windows = "10.0.26100" });

        Assert.StartsWith("1 PC detail changed", diff.Summary());
    }

    [Fact]
    public void Install_cli_writes_the_launcher_beside_the_program_and_leaves_a_foreign_one_alone()
    {
        var copy = Directory.CreateTempSubdirectory().FullName;
        // The build output is copied so the launcher is written beside a separate program and
        // never into the test folder.
        foreach (var f in Directory.GetFiles(AppContext.BaseDirectory))
            File.Copy(f, Path.Combine(copy, Path.GetFileName(f)));
        var program = Path.Combine(copy, Path.GetFileName(BridaZoProgram.File));

        var (code, _, err) = BridaZoProgram.Start(program, null, "install-cli");

        Assert.True(code == 0, err);
        // "MZ" is the signature that starts a Windows executable.
        Assert.Equal("MZ", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(copy, "BridaZo.com")), 0, 2));
        // The .cfg names the program file the launcher starts.
        Assert.Equal(Path.GetFileName(program), File.ReadAllText(Path.Combine(copy, "BridaZo.com.cfg")));
        // Running again over its own launcher still succeeds.
        Assert.Equal(0, BridaZoProgram.Start(program, null, "install-cli").Code);

        // Any other content counts as someone else's launcher: the run exits 1 and leaves the file
        // as it was.
        File.WriteAllText(Path.Combine(copy, "BridaZo.com"), "someone else's program");
        Assert.Equal(1, BridaZoProgram.Start(program, null, "install-cli").Code);
        Assert.Equal("someone else's program", File.ReadAllText(Path.Combine(copy, "BridaZo.com")));
    }
}
