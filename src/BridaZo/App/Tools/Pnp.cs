using System.Diagnostics;
using System.Management;
using System.Security.Cryptography;

namespace BridaZo.App.Tools;

/// <summary>
/// Plug and Play: the devices and drivers Windows knows, what a Device Manager problem code means,
/// and the Windows tools (pnputil, PowerShell) that act on drivers.
/// </summary>
public static class Pnp
{
    private static string Win => Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows";

    /// <summary>Whether the last device or driver query failed (WMI did not answer).</summary>
    public static bool WmiFailed { get; private set; }

    /// <summary>Every device Windows knows, with its problem code (0 = working).</summary>
    public static List<PnpDevice> Devices() => Query(
        "SELECT Name, DeviceID, PNPClass, Manufacturer, ConfigManagerErrorCode, Status, HardwareID FROM Win32_PnPEntity",
        o => new PnpDevice(Text(o, "Name"), Text(o, "DeviceID"), Text(o, "PNPClass"), Text(o, "Manufacturer"),
            o["ConfigManagerErrorCode"] is uint code ? (int)code : 0, Text(o, "Status"),
            (o["HardwareID"] as string[])?.FirstOrDefault() ?? ""));

    /// <summary>Every driver installed for a device, with its published INF name (oem7.inf) and signature.</summary>
    public static List<PnpDriver> Drivers() => Query(
        "SELECT DeviceName, DeviceID, DeviceClass, DriverProviderName, DriverVersion, DriverDate, InfName, IsSigned FROM Win32_PnPSignedDriver",
        o => new PnpDriver(Text(o, "DeviceName"), Text(o, "DeviceID"), Text(o, "DeviceClass"), Text(o, "DriverProviderName"),
            Text(o, "DriverVersion"), CimDate(Text(o, "DriverDate")), Text(o, "InfName"), o["IsSigned"] is true));

    private static List<T> Query<T>(string wql, Func<ManagementBaseObject, T> map)
    {
        var list = new List<T>();
        try
        {
            using var search = new ManagementObjectSearcher(wql);
            foreach (ManagementBaseObject o in search.Get())
                if (Text(o, "DeviceID").Length > 0) list.Add(map(o));
            WmiFailed = false;
        }
        catch (Exception ex)
        {
            WmiFailed = true;
            App.Log("WMI query failed: " + ex.Message);
        }
        return list;
    }

    private static string Text(ManagementBaseObject o, string name)
    {
        try { return o[name]?.ToString()?.Trim() ?? ""; } catch { return ""; }
    }

    /// <summary>A CIM date ("20230415000000.000000-000") as yyyy-MM-dd; anything else as it came.</summary>
    private static string CimDate(string raw) =>
        raw.Length >= 8 && DateTime.TryParseExact(raw[..8], "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d.ToString("yyyy-MM-dd") : raw;

    /// <summary>
    /// A Device Manager problem code in plain words, with what can be tried: "rescan", "restart",
    /// "enable", "wu" (Windows Update) and "passport" (a saved copy of the drivers).
    /// </summary>
    public static (string Title, string Text, string[] Actions) Explain(int code) => code switch
    {
        0 => ("Working", "Windows reports this device as working.", []),
        1 or 3 or 18 or 31 or 39 or 48 or 52 => ("The driver did not load",
            $"Windows could not load this device's driver (code {code}). The driver is missing, damaged, blocked or not made for this Windows. Reinstalling the driver usually fixes it.",
            ["wu", "passport", "restart"]),
        10 => ("The device could not start",
            "The device did not start (code 10). Often its driver is out of date or the device was busy; restarting the device or getting a newer driver usually helps.",
            ["restart", "wu", "rescan"]),
        12 => ("Not enough free resources",
            "The device cannot find enough free resources (code 12), usually because another device uses the same ones. Turning off a device you do not use, or a BIOS update, can free them.",
            ["rescan", "restart"]),
        14 or 21 or 47 => ("Needs a restart",
            $"Windows is waiting for the PC to restart before this device works again (code {code}).",
            ["restart", "rescan"]),
        19 => ("Settings are damaged",
            "The device's configuration in the registry is incomplete or damaged (code 19). Reinstalling its driver writes it again.",
            ["wu", "passport"]),
        22 => ("Turned off",
            "This device has been disabled (code 22). Enable it if you use it.",
            ["enable"]),
        24 or 45 => ("Not connected",
            $"Windows does not see the device right now (code {code}): it is unplugged, switched off or not working. Plug it back in and rescan.",
            ["rescan"]),
        28 => ("No driver installed",
            "No driver is installed for this device (code 28). Windows Update or the maker's site usually has one.",
            ["wu", "passport", "rescan"]),
        32 => ("The driver's service is turned off",
            "The service this driver needs is set not to start (code 32). Reinstalling the driver usually sets it back.",
            ["wu", "restart"]),
        37 or 40 or 41 => ("The driver failed to set the device up",
            $"The driver loaded but could not set the device up (code {code}). A newer or a reinstalled driver is the usual fix.",
            ["wu", "passport", "restart"]),
        43 => ("The device reported a failure",
            "Windows stopped this device because it reported a problem (code 43). This can be the driver, but it is often the hardware itself, a cable or the port it is plugged into; a new driver is not promised to fix it.",
            ["restart", "wu", "rescan"]),
        _ => ("Windows reports a problem",
            $"Windows reports problem code {code} for this device. Restarting the device or reinstalling its driver are the safe first steps.",
            ["restart", "wu", "rescan"]),
    };

    /// <summary>
    /// Network, storage and system devices: a wrong driver there can cut the connection or stop the
    /// PC from starting, so they are never rolled back automatically.
    /// </summary>
    public static bool IsCritical(string cls) => cls.ToUpperInvariant() is
        "NET" or "SCSIADAPTER" or "HDC" or "DISKDRIVE" or "VOLUME" or "STORAGEVOLUME"
        or "SYSTEM" or "PROCESSOR" or "COMPUTER" or "FIRMWARE";

    /// <summary>Whether an automatic rollback may touch this class: a known class that is not critical.</summary>
    public static bool IsSafeToRollBack(string cls) => cls.Length > 0 && !IsCritical(cls);

    // --- the Windows tools ---

    /// <summary>
    /// The System32 copy of a Windows tool: through Sysnative from a 32-bit process on 64-bit
    /// Windows, so the real 64-bit tool runs; the bare name when there is none.
    /// </summary>
    public static string Resolve(string exe)
    {
        var folder = !Environment.Is64BitProcess && Environment.Is64BitOperatingSystem ? "Sysnative" : "System32";
        var path = Path.Combine(Win, folder, exe);
        return File.Exists(path) ? path : exe;
    }

    /// <summary>Windows PowerShell, from System32 where it is.</summary>
    public static string PowerShell() =>
        Resolve(Path.Combine("WindowsPowerShell", "v1.0", "powershell.exe")) is var p && File.Exists(p) ? p : "powershell.exe";

    /// <summary>
    /// Runs a tool without a window and returns its exit code and everything it wrote (output,
    /// then errors). A tool that could not start gives -1 and the reason; one that runs past the
    /// timeout is stopped and gives -1.
    /// </summary>
    public static (int Code, string Out) Run(string exe, string args, int timeoutMs)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(Resolve(exe), args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            });
            if (p is null) return (-1, "");
            var output = p.StandardOutput.ReadToEndAsync();
            var errors = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(timeoutMs))
            {
                try { p.Kill(true); } catch { }
                return (-1, "timed out");
            }
            return (p.ExitCode, output.Result + errors.Result);
        }
        catch (Exception ex) { return (-1, ex.Message); }
    }

    private static string? _help;

    /// <summary>What this Windows' pnputil says it can do, asked once.</summary>
    private static string Help => _help ??= Run("pnputil.exe", "/?", 20_000).Out;

    /// <summary>pnputil with the /add-driver and /delete-driver commands (Windows 10 and later).</summary>
    public static bool ModernPnpUtil => Help.Contains("/add-driver", StringComparison.OrdinalIgnoreCase);

    /// <summary>pnputil with /export-driver and the device commands (/scan-devices, /restart-device, /enable-device; Windows 10 2004 and later).</summary>
    public static bool HasDeviceCommands => new[] { "/export-driver", "/scan-devices", "/restart-device", "/enable-device" }
        .All(c => Help.Contains(c, StringComparison.OrdinalIgnoreCase));

    private static string DriverStore => Path.Combine(Win, "System32", "DriverStore", "FileRepository");

    /// <summary>
    /// The driver store folder ("nvlt.inf_amd64_1a2b…") of a published third-party driver
    /// ("oem7.inf"): the folder holding a byte-identical copy of it. Null when there is none.
    /// </summary>
    public static string? DriverStoreFolderOf(string inf)
    {
        try
        {
            var published = Path.Combine(Win, "INF", Path.GetFileName(inf));
            if (!File.Exists(published) || !Directory.Exists(DriverStore)) return null;
            var hash = SHA256.HashData(File.ReadAllBytes(published));
            foreach (var folder in Directory.EnumerateDirectories(DriverStore))
                foreach (var file in Directory.EnumerateFiles(folder, "*.inf"))
                    if (SHA256.HashData(File.ReadAllBytes(file)).AsSpan().SequenceEqual(hash))
                        return Path.GetFileName(folder);
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Saves every third-party driver package into <paramref name="folder"/>, one subfolder each.
    /// Mode "pnputil" is Windows' own export; mode "store" copies the packages straight out of the
    /// driver store on a Windows whose pnputil cannot export, and counts what it could not copy.
    /// </summary>
    public static (bool ok, string mode, int skipped) ExportDrivers(string folder)
    {
        Directory.CreateDirectory(folder);
        if (Help.Contains("/export-driver", StringComparison.OrdinalIgnoreCase))
            return (Run("pnputil.exe", $"/export-driver * \"{folder}\"", 600_000).Code == 0, "pnputil", 0);

        int copied = 0, skipped = 0;
        var infs = Directory.Exists(Path.Combine(Win, "INF")) ? Directory.GetFiles(Path.Combine(Win, "INF"), "oem*.inf") : [];
        foreach (var inf in infs)
        {
            try
            {
                var name = DriverStoreFolderOf(inf);
                if (name is null) { skipped++; continue; }
                var source = Path.Combine(DriverStore, name);
                foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                {
                    var target = Path.Combine(folder, name, Path.GetRelativePath(source, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(file, target, overwrite: true);
                }
                copied++;
            }
            catch { skipped++; }
        }
        return (copied > 0 || infs.Length == 0, "store", skipped);
    }

    /// <summary>Adds a driver package and installs it where it fits; pnputil's exit code (0, 3010 restart needed, 259 nothing to install on).</summary>
    public static int AddDriver(string inf) =>
        Run("pnputil.exe", ModernPnpUtil ? $"/add-driver \"{inf}\" /install" : $"-i -a \"{inf}\"", 600_000).Code;

    /// <summary>Adds every driver package in a folder and its subfolders; pnputil's exit code.</summary>
    public static int AddDriversFolder(string folder) =>
        Run("pnputil.exe", ModernPnpUtil ? $"/add-driver \"{Path.Combine(folder, "*.inf")}\" /subdirs /install" : $"-i -a \"{Path.Combine(folder, "*.inf")}\"", 1_800_000).Code;

    /// <summary>Removes a published driver package (oem7.inf) from the driver store; pnputil's exit code.</summary>
    public static int DeleteDriver(string inf) =>
        Run("pnputil.exe", ModernPnpUtil ? "/delete-driver " + inf : "-d " + inf, 600_000).Code;
}
