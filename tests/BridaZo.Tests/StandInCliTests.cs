/*
 * Runs the built program as a separate process against a fresh copy of the sample machine for each
 * test, and checks each command's output against what that machine's data implies. Some tests
 * first edit the copy's data files (wmi.json, registry.reg, wlan.json, the scheduled task file),
 * and every edit must happen before the run it should affect. A command's JSON comes either from
 * the file named by --json or from stdout. Each machine made through Machine() is recorded so that
 * Dispose can delete its folder when the test ends.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BridaZo.Tests;

/// <summary>
/// Each command run as a user runs it, on its own copy of the sample PC in stubs/machine, checking
/// the answers that PC's data determines.
/// </summary>
[Collection("StandIn")]
public class StandInCliTests : IDisposable
{
    /// <summary>
    /// Display name that picks the GPU's row out of the scan devices, the CSV lines and the
    /// passport diff.
    /// </summary>
    private const string Nvidia = "NVIDIA GeForce RTX 4060 Laptop GPU";
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so this list holds only the current
    /// test's machines.
    /// </summary>
    private readonly List<StandInMachine> _machines = [];

    public void Dispose()
    {
        foreach (var m in _machines) Directory.Delete(m.Folder, true);
    }

    /// <summary>
    /// Create machines through this method rather than with new, so that Dispose deletes their
    /// folders.
    /// </summary>
    private StandInMachine Machine()
    {
        var m = new StandInMachine();
        _machines.Add(m);
        return m;
    }

    /// <summary>Runs the command with --json into a file of the machine's and returns what it wrote.</summary>
    private static JsonElement Json(StandInMachine m, params string[] args)
    {
        // Each call writes to the same out.json, overwriting the previous output; the file goes
        // away with the machine's folder.
        var file = Path.Combine(m.Folder, "out.json");
        // The collection expression adds --json and the file path after the caller's arguments;
        // stdout is discarded.
        var (code, _, err) = m.Run([.. args, "--json", file]);
        // The stderr text is the failure message, so a non-zero exit shows the program's own
        // error.
        Assert.True(code == 0, err);
        return JsonDocument.Parse(File.ReadAllText(file)).RootElement;
    }

    private static JsonElement Stdout(StandInMachine m, params string[] args)
    {
        // For commands that print their JSON to stdout instead of taking --json.
        var (code, output, err) = m.Run(args);
        Assert.True(code == 0, err);
        return JsonDocument.Parse(output).RootElement;
    }

    /// <summary>Sets a property of the wmi.json instance of <paramref name="cls"/> whose <paramref name="key"/> is <paramref name="name"/>.</summary>
    private static void Wmi(StandInMachine m, string cls, string key, string name, string prop, JsonNode? value)
    {
        var file = Path.Combine(m.Folder, "wmi.json");
        var wmi = JsonNode.Parse(File.ReadAllText(file))!;
        // Single throws when no instance of the class, or more than one, has that key value, so a
        // stale sample fails loudly; assigning the property adds it if it is absent.
        wmi["root\\cimv2"]![cls]!.AsArray().Single(o => (string?)o![key] == name)![prop] = value;
        File.WriteAllText(file, wmi.ToJsonString());
    }

    private static void Edit(StandInMachine m, string file, string from, string to)
    {
        var path = Path.Combine(m.Folder, file);
        var text = File.ReadAllText(path);
        // Checks that the text is present, so a change to the sample makes the test fail instead
        // of silently editing nothing; Replace changes every occurrence.
        Assert.Contains(from, text);
        File.WriteAllText(path, text.Replace(from, to));
    }

    /// <summary>
    /// ToString gives a string's raw value and a number's text, so this works for either kind of
    /// property.
    /// </summary>
    private static string[] Strings(JsonElement array, string property) =>
        array.EnumerateArray().Select(e => e.GetProperty(property).ToString()).ToArray();

    [Fact]
    public void Scan_reports_the_pc_its_devices_and_the_camera_without_a_driver()
    {
        var scan = Json(Machine(), "scan");

        Assert.Equal(("ASUSTeK COMPUTER INC.", "Example Laptop X15"),
            (scan.GetProperty("machine").GetProperty("manufacturer").GetString(), scan.GetProperty("machine").GetProperty("model").GetString()));
        var summary = scan.GetProperty("summary");
        // Ten devices but nine drivers, because the one problem device, the camera, has no driver.
        Assert.Equal((10, 9, 0, 1), (summary.GetProperty("devices").GetInt32(), summary.GetProperty("drivers").GetInt32(),
            summary.GetProperty("unsigned").GetInt32(), summary.GetProperty("problems").GetInt32()));
        var problem = Assert.Single(scan.GetProperty("problems").EnumerateArray());
        // Windows problem code 28 means no driver is installed for the device.
        Assert.Equal(("Integrated Camera", 28), (problem.GetProperty("device").GetString(), problem.GetProperty("problemCode").GetInt32()));
        var gpu = scan.GetProperty("devices").EnumerateArray().Single(d => d.GetProperty("name").GetString() == Nvidia).GetProperty("driver");
        Assert.Equal(("32.0.15.8115", "2026-09-20", "oem2.inf"), (gpu.GetProperty("version").GetString(), gpu.GetProperty("date").GetString(), gpu.GetProperty("infName").GetString()));
    }

    [Fact]
    public void Devices_writes_each_device_and_its_driver_as_csv()
    {
        var m = Machine();
        var file = Path.Combine(m.Folder, "devices.csv");

        Assert.Equal(0, m.Run("devices", "--csv", file).Code);

        var lines = File.ReadAllLines(file);
        // A header line plus one line for each of the ten devices that scan reports.
        Assert.Equal(11, lines.Length);
        // The camera's driver columns are empty, matching its missing driver.
        Assert.Contains(lines, l => l.StartsWith("Integrated Camera,Camera,,28,Error,,,,,,"));
        // StartsWith leaves the trailing columns unchecked.
        Assert.Contains(lines, l => l.StartsWith(Nvidia + ",Display,NVIDIA,0,OK,NVIDIA,32.0.15.8115,2026-09-20,oem2.inf,yes,"));
    }

    [Theory]
    [InlineData(false, "disk HWiNFO64A ibtusb Netwtw14 nvlddmkm rt640x64")]
    [InlineData(true, "disk ibtusb Netwtw14 nvlddmkm rt640x64")]
    public void Security_audit_checks_the_kernel_drivers_and_finds_the_blocklisted_one(bool loadedOnly, string names)
    {
        var m = Machine();
        var csv = Path.Combine(m.Folder, "audit.csv");

        // Both variants write the CSV and the JSON; only --loaded-only differs.
        var audit = Json(m, loadedOnly ? ["security-audit", "--csv", csv, "--loaded-only"] : ["security-audit", "--csv", csv]);

        var system = audit.GetProperty("system");
        Assert.Equal("Yes Yes Yes Yes", string.Join(" ", new[] { "secureBoot", "tpm", "memoryIntegrity", "blocklistPreference" }.Select(p => system.GetProperty(p).GetString())));
        var drivers = audit.GetProperty("drivers");
        // The blocklisted driver's state is Stopped, so --loaded-only drops it and every other
        // name stays in the same order.
        Assert.Equal(names, string.Join(" ", Strings(drivers, "name")));
        // Only drivers whose verdict is not NoMatch; with --loaded-only none remain, hence the
        // empty expected list.
        Assert.Equal(loadedOnly ? [] : new[] { "HWiNFO64A|8.90.0.0|Stopped|KnownVulnerable" },
            drivers.EnumerateArray().Where(d => d.GetProperty("verdict").GetString() != "NoMatch")
                .Select(d => string.Join("|", new[] { "name", "version", "state", "verdict" }.Select(p => d.GetProperty(p).GetString()))));
        // One CSV line per driver in the JSON, plus a header.
        Assert.Equal(drivers.GetArrayLength() + 1, File.ReadAllLines(csv).Length);
    }

    [Theory]
    [InlineData(true, "Supported")]
    [InlineData(false, "Detected")]
    public void Connectivity_reports_wifi_bluetooth_and_usb4(bool wlanService, string wifiStatus)
    {
        var m = Machine();
        // With no wlan.json the Wi-Fi item falls back to Detected and loses the facts the driver
        // reports.
        if (!wlanService) File.Delete(Path.Combine(m.Folder, "wlan.json"));

        var items = Json(m, "connectivity").GetProperty("items").EnumerateArray().ToList();

        Assert.Equal(["Wi-Fi|Intel(R) Wi-Fi 6E AX211 160MHz|" + wifiStatus, "Bluetooth|Intel(R) Wireless Bluetooth(R)|Detected",
                      "USB4 / Thunderbolt|USB4(TM) Host Router (Microsoft)|Detected"],
            items.Select(i => $"{i.GetProperty("area")}|{i.GetProperty("name")}|{i.GetProperty("status")}"));
        // items[0] is the Wi-Fi item, given the order asserted above.
        var facts = items[0].GetProperty("facts").EnumerateArray().Select(f => f.GetString()!).ToList();
        Assert.Equal(wlanService, facts.Contains("Generation: Wi-Fi 6 / 6E (802.11ax) reported by the driver; 6 GHz support cannot be read from Windows"));
        Assert.Equal(wlanService, facts.Any(f => f.StartsWith("WPA3: the adapter/driver reports support")));
    }

    [Theory]
    [InlineData("--no-search", "NotRun")]
    [InlineData("--timeout", "CouldNotCheck")]
    public void Update_policy_names_the_wsus_server_and_the_driver_exclusion(string option, string checkState)
    {
        // --timeout needs a value, so it is passed as "20"; --no-search is passed alone.
        var report = Json(Machine(), option == "--timeout" ? ["update-policy", "--timeout", "20"] : ["update-policy", option]);

        Assert.Equal("Managed update server (WSUS)", report.GetProperty("source").GetString());
        Assert.Equal("http://wsus.corp.example:8530", report.GetProperty("sourceDetail").GetString());
        Assert.Equal(["WUServer", "UseWUServer", "ExcludeWUDriversInQualityUpdate"], Strings(report.GetProperty("policies"), "name"));
        Assert.StartsWith("A policy on this PC excludes drivers", report.GetProperty("driversPolicy").GetString());
        Assert.StartsWith("Joined to a domain.", report.GetProperty("managed").GetString());
        // --no-search gives NotRun; --timeout 20 gives CouldNotCheck on this host.
        Assert.Equal(checkState, report.GetProperty("checkState").GetString());
    }

    [Theory]
    [InlineData("00000000", "Active", "Active")]
    [InlineData("00000002", "NoneReported", "OlderRecord")]
    public void Safeguard_hold_reports_the_recorded_hold_and_its_id(string gwx, string overall, string state)
    {
        var m = Machine();
        // The match depends on \n line endings in registry.reg; "00000000" rewrites the value
        // unchanged, so that case runs on the untouched sample.
        Edit(m, "registry.reg", "Appraiser\\GWX]\n\"GStatus\"=dword:00000000", "Appraiser\\GWX]\n\"GStatus\"=dword:" + gwx);

        var report = Json(m, "safeguard-hold");

        Assert.Equal(overall, report.GetProperty("overall").GetString());
        var target = Assert.Single(report.GetProperty("targets").EnumerateArray());
        // The target, block id and reason are the same in both cases; only the state changes with
        // GStatus.
        Assert.Equal(("Windows 11, version 25H2 (GE25H2)", state, "61072405", "Other"),
            (target.GetProperty("target").GetString(), target.GetProperty("state").GetString(),
             target.GetProperty("blockId").GetString(), target.GetProperty("reason").GetString()));
    }

    [Fact]
    public void Rollback_inspector_lists_the_third_party_drivers_and_the_newest_restore_point()
    {
        var report = Json(Machine(), "rollback-inspector");

        // NET appears twice because the sample has two network drivers among the six.
        Assert.Equal(["BLUETOOTH", "DISPLAY", "FIRMWARE", "MEDIA", "NET", "NET"], Strings(report.GetProperty("rows"), "class"));
        // A fresh machine has no passport, so no row has a passport state.
        Assert.All(report.GetProperty("rows").EnumerateArray(), r => Assert.Equal("None", r.GetProperty("passportState").GetString()));
        // The restore point is given in UTC and converted to the test process's local time, so the
        // expected text holds in any time zone.
        Assert.Equal(new DateTime(2026, 11, 15, 10, 15, 0, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
            report.GetProperty("newestRestorePoint").GetString());
    }

    [Theory]
    [InlineData("00000001", "no-driver-policy")]
    [InlineData("00000000", "")]
    public void Explain_explains_the_camera_from_the_facts_on_the_pc(string excluded, string rules)
    {
        var m = Machine();
        // Value 1 keeps the driver exclusion policy, which yields the no-driver-policy rule; 0
        // removes it, and the camera is left with no rules, so the joined string is "".
        Edit(m, "registry.reg", "\"ExcludeWUDriversInQualityUpdate\"=dword:00000001", "\"ExcludeWUDriversInQualityUpdate\"=dword:" + excluded);

        // The camera is the only problem device, so explain returns exactly one item.
        var item = Assert.Single(Json(m, "explain").EnumerateArray());

        Assert.Equal(("Integrated Camera", 28), (item.GetProperty("device").GetString(), item.GetProperty("code").GetInt32()));
        Assert.Equal(rules, string.Join(" ", Strings(item.GetProperty("explanations"), "rule")));
    }

    [Fact]
    public void Firmware_reports_the_bios_mode_secure_boot_and_the_firmware_resource()
    {
        var fw = Json(Machine(), "firmware");

        Assert.Equal("X15SA.310 2025-06-12 UEFI Yes",
            string.Join(" ", new[] { "version", "date", "mode", "secureBoot" }.Select(p => fw.GetProperty(p).GetString())));
        var resource = Assert.Single(fw.GetProperty("resources").EnumerateArray());
        Assert.Equal(("System Firmware", "310.0.0.0"), (resource.GetProperty("name").GetString(), resource.GetProperty("version").GetString()));
        // The property name is the resource's GUID followed by " / LastAttemptStatus".
        Assert.Equal("0", fw.GetProperty("updateHistory").GetProperty("{2A1B7C3E-5D4F-4A6B-9C8D-1E2F3A4B5C6D} / LastAttemptStatus").GetString());
        Assert.Equal("ASUS — X15SA", fw.GetProperty("oemPage").GetString());
    }

    [Fact]
    public void Old_drivers_offers_the_older_nvidia_copy_no_device_uses()
    {
        var old = Assert.Single(Json(Machine(), "old-drivers").EnumerateArray());

        // The published oem1.inf holds an older version than the copy the device uses, so it is
        // the only old driver offered.
        Assert.Equal("oem1.inf nvlti.inf 32.0.15.7652 32.0.15.8115",
            string.Join(" ", new[] { "publishedInf", "originalInf", "version", "newerVersion" }.Select(p => old.GetProperty(p).GetString())));
    }

    [Theory]
    [InlineData("own", "on")]
    [InlineData(@"C:\Tools\BridaZo.exe", "on (points to a different BridaZo location)")]
    [InlineData(null, "off")]
    public void Schedule_status_reads_the_registered_task(string? command, string status)
    {
        var m = Machine();
        // "own" points the task at the program under test; any other path triggers the
        // different-location status; null writes no task, so the status is off.
        if (command is not null) WriteTask(m, command == "own" ? BridaZoProgram.File : command);

        var (code, output, _) = m.Run("schedule", "status");

        // Trim removes the trailing newline from the printed status.
        Assert.Equal((0, status), (code, output.Trim()));
    }

    [Fact]
    public void Schedule_off_removes_the_task_and_on_is_refused_on_this_host()
    {
        var m = Machine();
        var task = WriteTask(m, BridaZoProgram.File);

        // A first off removes the task file; a second off finds nothing and reports that the check
        // was already off.
        Assert.Equal((0, "Turned off. The task was removed."), Trim(m.Run("schedule", "off")));
        Assert.False(File.Exists(task));
        Assert.Equal((0, "The weekly check was already off."), Trim(m.Run("schedule", "off")));
        var (code, _, err) = m.Run("schedule", "on");
        // On this host, on exits with 1 and an error on stderr, and must not recreate the task
        // file.
        Assert.Equal((1, "The weekly check with notifications is available on Windows 10 and later."), (code, err.Trim()));
        Assert.False(File.Exists(task));

        static (int, string) Trim((int Code, string Out, string Err) r) => (r.Code, r.Out.Trim());
    }

    private static string WriteTask(StandInMachine m, string command)
    {
        // The Tasks folder sits under the Windows folder that the machine's SystemRoot points to.
        var file = Path.Combine(m.Folder, "Windows", "System32", "Tasks", "BridaZo weekly check");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // A minimal task XML whose Exec action runs the quoted command with the scheduled-scan
        // argument.
        File.WriteAllText(file, $"""<?xml version="1.0"?><Task xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task"><Actions><Exec><Command>"{command}"</Command><Arguments>scheduled-scan</Arguments></Exec></Actions></Task>""");
        return file;
    }

    [Fact]
    public void Scheduled_scan_records_the_pc_first_and_then_speaks_up_about_a_new_problem()
    {
        var m = Machine();

        var first = Stdout(m, "scheduled-scan");
        // Gives the audio device error code 10 between the two runs.
        Wmi(m, "Win32_PnPEntity", "Name", "Realtek(R) Audio", "ConfigManagerErrorCode", 10);
        var second = Stdout(m, "scheduled-scan");

        // The first run only records the baseline: six drivers and no alerts, even though the
        // camera already has a problem.
        Assert.Equal((true, 6, 0), (first.GetProperty("firstRun").GetBoolean(), first.GetProperty("drivers").GetInt32(), first.GetProperty("alerts").GetArrayLength()));
        Assert.False(second.GetProperty("firstRun").GetBoolean());
        // Only the new audio problem is raised; the camera's existing problem does not alert
        // again.
        var alert = Assert.Single(second.GetProperty("alerts").EnumerateArray());
        Assert.Equal(("NewProblem", "A device reports a problem: Realtek(R) Audio (code 10)"),
            (alert.GetProperty("kind").GetString(), alert.GetProperty("text").GetString()));
    }

    [Fact]
    public void Passport_saves_the_third_party_drivers_and_passport_diff_live_shows_what_changed_since()
    {
        var m = Machine();
        var folder = Path.Combine(m.Folder, "passport");

        var created = Stdout(m, "passport", folder);
        // Raises the GPU driver's version (found by its oem2.inf) and clears the camera's error
        // before the diff is taken.
        Wmi(m, "Win32_PnPSignedDriver", "InfName", "oem2.inf", "DriverVersion", "32.0.15.8129");
        Wmi(m, "Win32_PnPEntity", "Name", "Integrated Camera", "ConfigManagerErrorCode", 0);
        var diff = Json(m, "passport-diff", folder, "live");

        Assert.Equal((true, 6, 7), (created.GetProperty("ok").GetBoolean(), created.GetProperty("drivers").GetInt32(), created.GetProperty("files").GetInt32()));
        Assert.True(File.Exists(Path.Combine(folder, "passport.json")));
        // 8129 is later than 8115, so the change is marked newer; the camera's cleared code-28
        // problem shows as ProblemCleared.
        Assert.Equal(["VersionChanged|" + Nvidia + "|32.0.15.8115 → 32.0.15.8129 (newer)", "ProblemCleared|Integrated Camera (code 28)|no longer reported"],
            diff.GetProperty("items").EnumerateArray().Select(i => $"{i.GetProperty("kind")}|{i.GetProperty("device")}|{i.GetProperty("detail")}"));
        // Five is the six saved drivers minus the GPU driver whose version changed.
        Assert.Equal(5, diff.GetProperty("unchanged").GetInt32());
    }
}
