using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using RainCleaner.Core.Drivers;
using BridaZo.App.Oem;

namespace BridaZo.App.Engine;

/// <summary>
/// The whole job of driver updates in one place:
/// find out what is installed, ask what is available, and hand back one list.
/// </summary>
public static class DriverScan
{
    // Microsoft Update - covers Windows Update plus drivers for other Microsoft software.
    private const string MicrosoftUpdateServiceId = "7971f918-a847-4430-9279-4a52d1efe18d";

    private static dynamic? _session;
    internal static dynamic? Session => _session;

    public sealed record Result(
        List<InstalledDriver> Installed,
        List<UpdateItem> Updates,
        int Problems,
        string? WuError,
        DateTime Time);

    public static async Task<Result> RunAsync(Action<int, string> progress, CancellationToken ct = default)
    {
        progress(4, "Reading the drivers installed on this PC…");
        var installed = await Task.Run(() => DriverInventory.Read(ct), ct);

        var devices = await Task.Run(ReadDevices, ct);
        // Code 0 is a working device; 22 is left out of the count along with it.
        var problems = devices.Count(d => d.Problem is not 0 and not 22);

        progress(14, "Asking Windows Update for drivers made for this PC…");
        string? wuError = null;
        var wu = new List<UpdateItem>();
        var search = Task.Run(() => SearchWindowsUpdate(installed, devices), ct);

        // The Windows Update search has no real percentage - the window is either
        // finished or it is not - so while we wait we creep forward slowly, so the
        // bar says something true instead of sitting still for half a minute.
        var pct = 14;
        while (!search.IsCompleted)
        {
            // Cancellation ends the delay at once; the throw after it leaves this loop while the
            // search task keeps running.
            await Task.WhenAny(search, Task.Delay(900, ct));
            ct.ThrowIfCancellationRequested();
            // Three points per tick up to 50, then one, stopping below 78 so the bar never passes
            // the next stage's 82.
            if (pct < 78) { pct += pct < 50 ? 3 : 1; progress(pct, "Asking Windows Update for drivers made for this PC…"); }
        }

        try { wu = await search; }
        catch (Exception ex) { wuError = ex.Message; App.Log("WU search failed: " + ex); }

        progress(82, "Checking the graphics maker's latest driver…");
        var updates = new List<UpdateItem>(wu);
        try
        {
            var nv = await NvidiaOfferAsync(installed, ct);
            if (nv is not null)
            {
                // An NVIDIA offer for a device Windows Update already covers replaces that entry
                // only when its NvNumber is strictly higher; a tie keeps the Windows Update one.
                var existing = updates.FirstOrDefault(u =>
                    u.InstanceId.Equals(nv.InstanceId, StringComparison.OrdinalIgnoreCase));
                if (existing is null) updates.Add(nv);
                else if (NvNumber(nv.NewVersion) > NvNumber(existing.NewVersion))
                { updates.Remove(existing); updates.Add(nv); }
            }
        }
        catch (Exception ex) { App.Log("NVIDIA lookup failed: " + ex.Message); }

        progress(100, "Done");
        return new Result(
            installed.ToList(),
            updates
                .OrderBy(u => Rank(u.Category))
                .ThenBy(u => u.Device)
                .ToList(),
            problems,
            wuError,
            DateTime.Now);
    }

    /// <summary>
    /// Unknown classes sort last, after the five named ones.
    /// </summary>
    private static int Rank(string cls) => cls.ToUpperInvariant() switch
    {
        "DISPLAY" => 0, "NET" => 1, "MEDIA" => 2,
        "BLUETOOTH" => 3, "USB" => 4, _ => 5,
    };

    // --- devices: every piece of hardware Windows knows about, and the Windows
    //     error code for each one (0 = working, 28 = no driver, 31 = driver broken) ---

    private sealed record Dev(string InstanceId, string Name, string Class, int Problem, string[] Ids);

    private static List<Dev> ReadDevices()
    {
        var list = new List<Dev>();
        try
        {
            using var s = new System.Management.ManagementObjectSearcher(
                "SELECT Name,DeviceID,PNPClass,ConfigManagerErrorCode,HardwareID,CompatibleID FROM Win32_PnPEntity");
            foreach (System.Management.ManagementObject o in s.Get())
            {
                var ids = ((o["HardwareID"] as string[]) ?? Array.Empty<string>())
                    .Concat(((o["CompatibleID"] as string[]) ?? Array.Empty<string>()))
                    .ToArray();
                list.Add(new Dev(
                    o["DeviceID"] as string ?? "",
                    o["Name"] as string ?? "",
                    o["PNPClass"] as string ?? "",
                    o["ConfigManagerErrorCode"] is uint e ? (int)e : 0,
                    ids));
            }
        }
        catch (Exception ex) { App.Log("device read failed: " + ex.Message); }
        return list;
    }

    // --- Windows Update, asked directly ---

    private static List<UpdateItem> SearchWindowsUpdate(
        IReadOnlyList<InstalledDriver> installed, List<Dev> devices)
    {
        var found = new List<UpdateItem>();

        var type = Type.GetTypeFromProgID("Microsoft.Update.Session")
                   ?? throw new InvalidOperationException("Windows Update is not available on this PC.");
        dynamic session = Activator.CreateInstance(type)!;
        session.ClientApplicationID = "BridaZo";
        dynamic searcher = session.CreateUpdateSearcher();
        searcher.Online = true;

        // First try Microsoft Update (which includes drivers for other products),
        // falling back to plain Windows Update if that is blocked.
        dynamic? result = null;
        if (UseMicrosoftUpdate(searcher))
        {
            try { result = searcher.Search("IsInstalled=0 and Type='Driver' and IsHidden=0"); }
            catch (Exception ex)
            {
                App.Log($"Microsoft Update search failed, trying Windows Update: {ex.Message}");
                // A fresh searcher is needed because the failed one still points at the Microsoft
                // Update service.
                searcher = session.CreateUpdateSearcher();
                searcher.Online = true;
                result = null;
            }
        }
        if (result is null)
        {
            result = searcher.Search("IsInstalled=0 and Type='Driver' and IsHidden=0");
        }

        // Kept only after a search succeeds, so a failed search leaves the previous session in
        // place.
        _session = session;

        // device-id -> device class, for the bits Windows leaves out of its own record
        var byId = new Dictionary<string, Dev>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in devices)
            foreach (var id in d.Ids)
                byId.TryAdd(id, d);
        var withDetail = installed
            .GroupBy(i => i.DeviceId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        foreach (dynamic u in (System.Collections.IEnumerable)result.Updates)
        {
            var title = Str(() => u.Title);
            var hw = Str(() => u.DriverHardwareID);   // e.g. "*PNP0C50" for a precise fit
            var model = Str(() => u.DriverModel);
            var wuClass = Str(() => u.DriverClass);

            // what this offer is actually for: the hardware ID it names, or - for a
            // generic driver - whatever it matches best
            byId.TryGetValue(hw, out var dev);
            var i = dev is null ? null : withDetail.GetValueOrDefault(dev.InstanceId);
            // The version is the last dotted run of three or four numbers in the title; a title
            // with none leaves it empty.
            var version = Regex.Matches(title, @"\d+(?:\.\d+){2,3}").Cast<Match>().LastOrDefault()?.Value ?? "";

            found.Add(new UpdateItem
            {
                Device = dev?.Name is { Length: > 0 } n ? n : (model.Length > 0 ? model : title),
                Category = (i?.DeviceClass is { Length: > 0 } cls ? cls : dev?.Class is { Length: > 0 } pnp ? pnp : wuClass).ToUpperInvariant(),
                InstanceId = dev?.InstanceId ?? "",
                CurrentVersion = i?.Version ?? "",
                CurrentDate = i?.Date,
                NewVersion = version,
                NewDate = Date(() => u.DriverVerDate),
                Provider = Str(() => u.DriverProvider),
                Source = "Windows Update",
                SizeBytes = Long(() => u.MaxDownloadSize),
                Title = title,
                WuUpdate = u,
                WuId = Str(() => u.Identity.UpdateID),
            });
        }

        // keep one entry per device - the newest offer - rather than three copies
        // because three different updates mention the same piece of hardware
        return found
            .GroupBy(i => i.InstanceId.Length > 0 ? i.InstanceId : i.WuId, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(i => i.NewDate ?? DateTime.MinValue).First())
            .ToList();
    }

    /// <summary>Switch the searcher to Microsoft Update. True if it worked.</summary>
    private static bool UseMicrosoftUpdate(dynamic searcher)
    {
        try
        {
            var mgrType = Type.GetTypeFromProgID("Microsoft.Update.ServiceManager");
            if (mgrType is null) return false;
            dynamic mgr = Activator.CreateInstance(mgrType)!;

            var known = false;
            foreach (dynamic s in (System.Collections.IEnumerable)mgr.Services)
                if (string.Equals((string)s.ServiceID, MicrosoftUpdateServiceId, StringComparison.OrdinalIgnoreCase))
                { known = true; break; }
            // Registration is attempted only when the service is missing; any failure here returns
            // false and the caller searches plain Windows Update.
            if (!known) mgr.AddService2(MicrosoftUpdateServiceId, 2, "");

            searcher.ServerSelection = 3;     // ssOthers - search Microsoft Update, not just Windows
            searcher.ServiceID = MicrosoftUpdateServiceId;
            return true;
        }
        catch { return false; }
    }

    /// <summary>GeForce can be newer than Windows Update admits, and NVIDIA itself
    /// is the only ones who can say. Only offered when it really is newer.</summary>
    private static async Task<UpdateItem?> NvidiaOfferAsync(
        IReadOnlyList<InstalledDriver> installed, CancellationToken ct)
    {
        // Only the first display device from vendor 10DE is looked at; the class test is exact, so
        // it relies on the inventory storing classes in upper case.
        var gpu = installed.FirstOrDefault(d =>
            d.DeviceClass == "DISPLAY" && d.DeviceId.Contains("VEN_10DE", StringComparison.OrdinalIgnoreCase));
        if (gpu is null) return null;

        var machine = await Task.Run(MachineInfo.Detect, ct);
        var pack = await NvidiaProvider.FindAsync(gpu.DeviceName, machine, ct);
        if (pack is null) return null;

        // Only "driver N.N" in the pack title is read; a title without it gives an empty version
        // and ends here.
        var v = Regex.Match(pack.Title, @"driver\s+(\d+\.\d+)").Groups[1].Value;
        // An empty match or a version no higher than the installed one yields no offer, so the
        // list never suggests a sideways or older driver.
        if (v.Length == 0 || NvNumber(v) <= NvNumber(gpu.Version)) return null;

        return new UpdateItem
        {
            Device = gpu.DeviceName,
            Category = "DISPLAY",
            InstanceId = gpu.DeviceId,
            CurrentVersion = gpu.Version,
            CurrentDate = gpu.Date,
            NewVersion = v,
            NewDate = pack.Date,
            Provider = "NVIDIA",
            Source = "NVIDIA",
            SizeBytes = pack.SizeBytes,
            Title = pack.Title,
            Pack = pack,
        };
    }

    /// <summary>Comparable number: "32.0.15.9599" -> 59599 and "595.99" -> 59599. Drivers order by this.</summary>
    internal static int NvNumber(string v)
    {
        if (string.IsNullOrEmpty(v)) return 0;
        var p = v.Split('.');
        try
        {
            // Two-part versions scale the major by 100 and take the first two minor digits,
            // padding a single digit: "595.99" -> 59599, "595.9" -> "90" -> 59590.
            if (p.Length == 2) return int.Parse(p[0]) * 100 + int.Parse(p[1].PadRight(2, '0')[..2]);
            // Four-part Windows versions keep the last five digits of part three joined to part
            // four padded to four: "32.0.15.9599" -> "15"+"9599" -> "159599" -> "59599". Any other
            // part count, or a part that will not parse, gives 0, which sorts below every real
            // version.
            if (p.Length == 4) return int.Parse((p[2] + p[3].PadLeft(4, '0')) is { Length: > 5 } s ? s[^5..] : p[2] + p[3].PadLeft(4, '0'));
        }
        catch { }
        return 0;
    }

    // --- tiny COM guards: these fields are sometimes absent and must never throw ---

    private static string Str(Func<object?> f) { try { return f() as string ?? ""; } catch { return ""; } }
    private static long Long(Func<object?> f) { try { return Convert.ToInt64(f()); } catch { return 0; } }
    private static DateTime? Date(Func<object?> f) { try { return Convert.ToDateTime(f()); } catch { return null; } }
}
