using System.Diagnostics;
using System.Management;
using System.Text.RegularExpressions;
using RainCleaner.Core.History;
using RainCleaner.Core.Programs;

namespace RainCleaner.Core.Drivers;

/// <summary>
/// A device whose drivers a HARDWARE VENDOR ships on its own site (GPU, chipset, motherboard or
/// PC maker), together with that vendor's driver page and, where there is one, its updater tool.
/// </summary>
public sealed class VendorSource
{
    /// <summary>The hardware vendor: "NVIDIA", "AMD", "Intel", "ASUS", "Dell"…</summary>
    public required string Vendor { get; init; }

    /// <summary>What we matched: a GPU name, or the motherboard / PC model.</summary>
    public required string Device { get; init; }

    /// <summary>"graphics", "chipset", "board", "machine".</summary>
    public required string Kind { get; init; }

    /// <summary>The vendor's driver page.</summary>
    public required string Url { get; init; }

    /// <summary>
    /// The vendor's own updater as a WinGet package id, or null when the vendor ships none.
    /// WinGet installs that updater, which then fetches the driver.
    /// </summary>
    public string? WingetId { get; init; }

    /// <summary>True when that updater is already on this PC — the action then means "update".</summary>
    public bool ToolInstalled { get; init; }

    /// <summary>
    /// The driver version already on this PC, as the device reports it — empty when the device
    /// does not name one.
    /// </summary>
    public string InstalledVersion { get; init; } = "";
}

/// <summary>
/// Device → vendor detection. The match tables are static; a device matching no known vendor is
/// simply not mapped.
/// </summary>
public sealed class VendorDrivers
{
    /// <summary>
    /// One entry in the static vendor table: the text to look for in the device string, the vendor,
    /// its driver page and its updater's WinGet id.
    /// </summary>
    private sealed record Known(string Match, string Vendor, string Url, string? Winget);

    // Match is checked inside the device string; the first matching row wins.
    private static readonly Known[] GraphicsVendors =
    [
        new("nvidia", "NVIDIA", "https://www.nvidia.com/Download/index.aspx", "Nvidia.GeForceExperience"),
        new("amd", "AMD", "https://www.amd.com/en/support", null),
        new("radeon", "AMD", "https://www.amd.com/en/support", null),
        new("intel", "Intel", "https://www.intel.com/content/www/us/en/support/detect.html", "Intel.IntelDriverAndSupportAssistant"),
    ];

    private static readonly Known[] BoardVendors =
    [
        new("asrock", "ASRock", "https://www.asrock.com/support/index.asp", null),
        new("asus", "ASUS", "https://www.asus.com/support/download-center/", null),
        new("asustek", "ASUS", "https://www.asus.com/support/download-center/", null),
        new("gigabyte", "GIGABYTE", "https://www.gigabyte.com/Support", null),
        new("msi", "MSI", "https://www.msi.com/support/download", null),
        new("micro-star", "MSI", "https://www.msi.com/support/download", null),
        new("biostar", "BIOSTAR", "https://www.biostar-usa.com/app/en-us/support/download.php", null),
        new("dell", "Dell", "https://www.dell.com/support/home", "Dell.CommandUpdate"),
        new("hewlett", "HP", "https://support.hp.com/us-en/drivers", null),
        new("hp", "HP", "https://support.hp.com/us-en/drivers", null),
        new("lenovo", "Lenovo", "https://support.lenovo.com", "Lenovo.SystemUpdate"),
        new("acer", "Acer", "https://www.acer.com/us-en/support/drivers-and-manuals", null),
        new("intel", "Intel", "https://www.intel.com/content/www/us/en/support/detect.html", "Intel.IntelDriverAndSupportAssistant"),
    ];

    /// <summary>
    /// Allows only letters, digits, dot, underscore, plus and hyphen, starting with a letter or
    /// digit, so an id with spaces or quotes can never add extra arguments to the winget command
    /// line.
    /// </summary>
    private static readonly Regex WingetIdPattern = new(@"^[A-Za-z0-9][A-Za-z0-9._+\-]*$");

    public IReadOnlyList<VendorSource> Detect()
    {
        List<VendorSource> found = [];
        var gpu = Query("SELECT Name, AdapterCompatibility, DriverVersion FROM Win32_VideoController");
        // A table of (devices, kind, vendor table) triples; only the graphics triple is listed,
        // and each triple runs through the same matching loop.
        foreach (var (collection, kind, table) in new (IEnumerable<ManagementObject>, string, Known[])[]
        { (gpu, "graphics", GraphicsVendors) })
        {
            foreach (var o in collection)
            {
                var name = Text(o, "Name");
                // Both fields: the adapter maker and the adapter name.
                var maker = Text(o, "AdapterCompatibility") + " " + name;
                if (table.FirstOrDefault(v => maker.Contains(v.Match, StringComparison.OrdinalIgnoreCase)) is { } k)
                    found.Add(Build(k, name, kind, Text(o, "DriverVersion")));
            }
        }

        // Motherboard first, then the machine model; the machine row is only added when no board
        // row of the same vendor exists.
        foreach (var o in Query("SELECT Manufacturer, Product FROM Win32_BaseBoard"))
        {
            var maker = Text(o, "Manufacturer");
            var product = Text(o, "Product");
            if (BoardVendors.FirstOrDefault(v => maker.Contains(v.Match, StringComparison.OrdinalIgnoreCase)) is { } b)
                found.Add(Build(b, (maker + " " + product).Trim(), "board", ""));
        }
        foreach (var o in Query("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
        {
            var maker = Text(o, "Manufacturer");
            var model = Text(o, "Model");
            // The board rows must be added before this loop: the check only sees board rows
            // already in the list.
            if (BoardVendors.FirstOrDefault(v => maker.Contains(v.Match, StringComparison.OrdinalIgnoreCase)) is { } b
                && !found.Any(s => s.Vendor == b.Vendor && s.Kind == "board"))
                found.Add(Build(b, (maker + " " + model).Trim(), "machine", ""));
        }

        // Intel's chipset row is the fallback only when no Intel row was found yet.
        if (!found.Any(s => s.Vendor == "Intel"))
        {
            // Runs at most once per call, since any Intel graphics, board or machine row skips it.
            foreach (var o in Query("SELECT Name, Manufacturer FROM Win32_Processor"))
            {
                if (!Text(o, "Manufacturer").Contains("intel", StringComparison.OrdinalIgnoreCase)) continue;
                // Reuses the graphics table's Intel row, so the chipset row gets the same page and
                // updater id.
                var intel = GraphicsVendors.First(v => v.Vendor == "Intel");
                found.Add(Build(intel, Text(o, "Name").Trim(), "chipset", ""));
                // Only the first Intel processor is kept; further sockets would only repeat the
                // same row.
                break;
            }
        }
        // Keeps one row per vendor and kind, the first in detection order; two NVIDIA adapters
        // give one "graphics" row.
        return found.GroupBy(s => s.Vendor + "|" + s.Kind).Select(g => g.First()).ToList();
    }

    private static VendorSource Build(Known known, string device, string kind, string version)
    {
        // Only vendors with an updater tool are checked for it.
        var installed = known.Winget is not null && IsToolInstalled(known.Vendor);
        return new VendorSource { Vendor = known.Vendor, Device = device, Kind = kind, Url = known.Url, WingetId = known.Winget, ToolInstalled = installed, InstalledVersion = version };
    }

    private static bool IsToolInstalled(string vendor)
    {
        // Named hints rather than the vendor brand: the brand alone would also match the vendor's
        // drivers. The installed program's name only has to contain one of them.
        string[] hints = vendor switch
        {
            "NVIDIA" => ["GeForce Experience", "NVIDIA App"],
            "Intel" => ["Driver & Support Assistant", "Driver and Support Assistant"],
            "Dell" => ["Dell Command | Update", "Dell Update"],
            "Lenovo" => ["Lenovo System Update", "Lenovo Vantage"],
            _ => [],
        };
        // Vendors without hints are reported as not installed, with no program list read.
        if (hints.Length == 0) return false;
        try
        {
            // Same installed-programs read the Programs screen uses.
            return InstalledPrograms.Read().Any(p => hints.Any(n =>
                p.Name.Contains(n, StringComparison.OrdinalIgnoreCase)));
        }
        catch { return false; }
    }

    /// <summary>
    /// Install a vendor's own updater as a WinGet package.
    /// </summary>
    public static (bool Ok, string Output) InstallTool(string wingetId)
    {
        // "winget", "notfound" and "ok" are result tokens, not messages; on failure the install
        // returns winget's trimmed output instead.
        if (!WingetPresent()) return (false, "winget");
        if (string.IsNullOrEmpty(wingetId) || !WingetIdPattern.IsMatch(wingetId)) return (false, "notfound");
        // Existence check first, so an unknown id is reported as such.
        var (probe, _) = Run("winget.exe", $"show --id {wingetId} --exact --source winget --accept-source-agreements", 120000);
        if (probe != 0) return (false, "notfound");
        // The install may run up to 15 minutes.
        var (code, output) = Run("winget.exe",
            $"install --id {wingetId} --exact --source winget --silent " +
            "--accept-package-agreements --accept-source-agreements", 900000);
        // Logged whether or not the install succeeded; a failure records the exit code.
        ActionHistory.Note(HistoryKind.SoftwareInstall,
            $"Vendor driver tool installed through winget: {wingetId}",
            ok: code == 0, Reversibility.Yes,
            revertHint: "Programs screen → uninstall it like any other program.",
            details: code == 0 ? null : [$"winget exit code {code}"]);
        return (code == 0, code == 0 ? "ok" : output.Trim());
    }

    public static bool WingetPresent()
    {
        // Any failure to start winget, including a missing executable, counts as not present.
        try { return Run("winget.exe", "--version", 20000).Code == 0; } catch { return false; }
    }

    public static void OpenPage(string url)
    {
        // Shell execute hands the URL to the default browser; a failure to open is silently
        // ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    // --- plumbing ----

    private static (int Code, string Output) Run(string exe, string arguments, int timeoutMs = 120_000)
    {
        try
        {
            var info = new ProcessStartInfo(exe, arguments)
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(info);
            // -1 with empty output marks a process that did not start.
            if (p is null) return (-1, "");
            // Both streams are read in the background during the wait, so neither a stalled process
            // nor a full stderr pipe holds off the timeout; the output is stdout followed by stderr.
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            p.WaitForExit(timeoutMs);
            // A process still running after the timeout reports -1 instead of an exit code, and no
            // output.
            return p.HasExited ? (p.ExitCode, stdout.Result + stderr.Result) : (-1, "");
        }
        catch (Exception ex) { return (-1, ex.Message); }
    }

    private static IEnumerable<ManagementObject> Query(string wql)
    {
        // Rows are collected into a list so they stay usable after the searcher is disposed; a
        // failing query yields an empty list.
        List<ManagementObject> rows = [];
        try
        {
            using var s = new ManagementObjectSearcher(wql);
            foreach (ManagementObject o in s.Get()) rows.Add(o);
        }
        catch { }
        return rows;
    }

    private static string Text(ManagementObject o, string property)
    {
        // A missing or null property reads as an empty string, so callers can concatenate and
        // Contains without null checks.
        try { return o[property]?.ToString() ?? ""; } catch { return ""; }
    }
}
