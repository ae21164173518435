/*
 * Compares two driver snapshots and reports typed differences plus a count of drivers that stayed
 * the same. LoadAny turns a spec into a manifest, either read from a passport.json file or built
 * from WMI by Live. Compare first pairs drivers by instance ID and then groups the rest by Key.
 * Within a group, identical signatures count as unchanged, a single leftover on each side is
 * compared field by field, a one-sided group is reported as added or removed, and anything else
 * becomes Ambiguous. Problem strings and PC details are compared last, and Summary turns the item
 * counts into one sentence.
 */
using System.Text.Json;
using System.Management;
using BridaZo.App.Oem;

namespace BridaZo.App.Tools;

/// <summary>
/// Compare two driver snapshots: a saved Passport, the live PC, or "this PC now" against a saved one.
/// </summary>
public sealed record DiffItem(string Kind, string Device, string Class, string Detail);

/// <summary>
/// Result of Compare: Items holds one entry per difference, and Kind is always one of the strings
/// that Compare writes and Summary counts.
/// </summary>
public sealed class PassportDiff
{
    public string Schema { get; set; } = "bridazo.passport-diff/1";
    public string A { get; set; } = "";
    public string B { get; set; } = "";
    public string CreatedA { get; set; } = "";
    public string CreatedB { get; set; } = "";
    public List<DiffItem> Items { get; set; } = new();
    /// <summary>
    /// Counts every matched driver with nothing reported, whether it was an exact signature match
    /// or a pair in which Pair found no difference.
    /// </summary>
    public int Unchanged { get; set; }
    public int Count(string kind) => Items.Count(i => i.Kind == kind);
    /// <summary>
    /// Newer and Older depend on the suffix that Pair appends; a version change whose parsed values
    /// compare equal, such as "01.2" against "1.2", is counted in neither.
    /// </summary>
    public int Newer => Items.Count(i => i.Kind == "VersionChanged" && i.Detail.EndsWith("(newer)"));
    public int Older => Items.Count(i => i.Kind == "VersionChanged" && i.Detail.EndsWith("(older)"));
    public string Summary()
    {
        if (Items.Count == 0) return $"No differences. {Unchanged} driver(s) are the same in both.";
        var parts = new List<string>();
        // Skips zero counts, so only the kinds that are present appear, in this fixed order; for
        // example 1 added and 3 removed with 5 unchanged gives "1 driver added, 3 drivers removed.
        // 5 unchanged."
        void P(int n, string one, string many) { if (n > 0) parts.Add($"{n} {(n == 1 ? one : many)}"); }
        P(Count("VersionChanged"), "driver changed version", "drivers changed version");
        P(Count("Added"), "driver added", "drivers added");
        P(Count("Removed"), "driver removed", "drivers removed");
        P(Count("ProviderChanged"), "driver changed provider", "drivers changed provider");
        P(Count("PackageChanged"), "driver package changed", "driver packages changed");
        P(Count("Ambiguous"), "group of similar devices changed (cannot be paired reliably)", "groups of similar devices changed (cannot be paired reliably)");
        P(Count("ProblemAppeared"), "new device problem", "new device problems");
        P(Count("ProblemCleared"), "device problem gone", "device problems gone");
        P(Count("PcChanged"), "PC detail changed (Windows, architecture or model)", "PC details changed (Windows, architecture or model)");
        return string.Join(", ", parts) + $". {Unchanged} unchanged.";
    }

    /// <summary>Load a snapshot. "live" means ask Windows now. A folder means its passport.json.</summary>
    public static (PassportManifest? manifest, string label, string error) LoadAny(string spec)
    {
        // The keyword is matched ignoring case; a null result from Live becomes an error labelled
        // "this PC".
        if (spec.Equals("live", StringComparison.OrdinalIgnoreCase))
        {
            var m = Live();
            return m != null ? (m, "this PC now", "")
                : (null, "this PC", "Windows could not list the drivers (WMI is not answering).");
        }
        // A folder spec resolves to the passport.json inside it; any other spec is used as the
        // file path itself.
        var path = Directory.Exists(spec) ? System.IO.Path.Combine(spec, "passport.json") : spec;
        if (!File.Exists(path)) return (null, spec, "No passport.json found at " + spec);
        try
        {
            var m = JsonSerializer.Deserialize<PassportManifest>(File.ReadAllText(path));
            // Rejects JSON that deserializes to null or has no Drivers list.
            if (m?.Drivers == null) return (null, spec, "That file is not a BridaZo Passport.");
            var label = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)) ?? "");
            return (m, label is { Length: > 0 } ? label : path, "");
        }
        catch (Exception ex) { return (null, spec, "Could not read the Passport: " + ex.Message); }
    }

    /// <summary>Build a manifest of the installed driver store on this PC.</summary>
    public static PassportManifest? Live()
    {
        // Both lists come from WMI; a WMI failure or an empty driver list makes the whole snapshot
        // null rather than partial.
        var devs = Pnp.Devices();
        var drivers = Pnp.Drivers();
        if (Pnp.WmiFailed || drivers.Count == 0) return null;
        var byId = devs.ToDictionary(d => d.InstanceId, d => d, StringComparer.OrdinalIgnoreCase);
        var m = new PassportManifest
        {
            Created = DateTime.UtcNow.ToString("o"),
            Windows = Environment.OSVersion.VersionString,
            Is64Bit = Environment.Is64BitOperatingSystem,
            Architecture = new PassportArchitecture { Os = Arch.Os, Process = Arch.Process }
        };
        // Model detection errors are swallowed, so the snapshot is still built without a model.
        try { m.Model = MachineInfo.Detect().Model; } catch { }
        // Keeps only drivers whose INF name starts with "oem", the names Windows gives third-party
        // packages in its driver store.
        foreach (var d in drivers.Where(x => x.InfName.StartsWith("oem", StringComparison.OrdinalIgnoreCase)))
            m.Drivers.Add(new PassportDriver {
                Device = d.DeviceName, Class = d.Class, Provider = d.Provider, Version = d.Version, Date = d.Date,
                Inf = d.InfName, HardwareId = byId.TryGetValue(d.InstanceId, out var x) ? x.HardwareId : "", InstanceId = d.InstanceId });
        // Problems are plain strings that include the code, so a device whose code changes shows
        // up as one problem cleared and one appeared.
        m.Problems = devs.Where(d => d.ProblemCode != 0).Select(d => $"{d.Name} (code {d.ProblemCode})").ToList();
        return m;
    }

    /// <summary>
    /// Drivers with the same key compete within one group. For example, with no hardware ID, class
    /// "Net" and device "Wi-Fi" give "NET|WI-FI".
    /// </summary>
    static string Key(PassportDriver d) => d.HardwareId.Length > 0 ? d.HardwareId.ToUpperInvariant()
        : (d.Class + "|" + d.Device).ToUpperInvariant();
    /// <summary>
    /// An equal signature counts as identical, so package and instance ID are not compared for such
    /// matches.
    /// </summary>
    static string Sig(PassportDriver d) => string.Join("|", d.Device, d.Version, d.Provider, d.Date).ToUpperInvariant();
    static int CompareVersions(string a, string b)
    {
        // Parsed versions compare numerically, so "9.5" is older than "10.0.2". If either value
        // fails to parse, the ordinal comparison puts "10.0.2a" before "9.5" because '1' sorts
        // before '9'.
        if (Version.TryParse(a, out var va) && Version.TryParse(b, out var vb)) return va.CompareTo(vb);
        return string.CompareOrdinal(a, b);
    }

    public static PassportDiff Compare(PassportManifest a, PassportManifest b, string labelA = "A", string labelB = "B")
    {
        var d = new PassportDiff { A = labelA, B = labelB, CreatedA = a.Created, CreatedB = b.Created };

        // Anything that still differs after matching is reported once.
        void Pair(PassportDriver x, PassportDriver y)
        {
            var same = true;
            if (!string.Equals(x.Version, y.Version, StringComparison.OrdinalIgnoreCase))
            {
                same = false;
                // Example: a change from "1.2" to "1.10" parses as 1.10 > 1.2, giving "1.2 → 1.10
                // (newer)".
                var cmp = CompareVersions(y.Version, x.Version);  // >0 means second is newer
                d.Items.Add(new DiffItem("VersionChanged", y.Device, y.Class,
                    x.Version + " → " + y.Version + (cmp > 0 ? " (newer)" : cmp < 0 ? " (older)" : "")));
            }
            if (!string.Equals(x.Provider, y.Provider, StringComparison.OrdinalIgnoreCase))
            {
                same = false;
                d.Items.Add(new DiffItem("ProviderChanged", y.Device, y.Class, x.Provider + " → " + y.Provider));
            }
            // A package difference is reported only when version and provider matched, both
            // packages are known and differ, and the dates differ too.
            if (same && x.Package.Length > 0 && y.Package.Length > 0 &&
                !string.Equals(x.Package, y.Package, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(x.Date, y.Date, StringComparison.Ordinal))
            {
                same = false;
                d.Items.Add(new DiffItem("PackageChanged", y.Device, y.Class, "driver date " + x.Date + " → " + y.Date));
            }
            if (same) d.Unchanged++;
        }

        // Working copies: a matched driver is removed from both, so each driver is paired at most
        // once.
        var rest = new List<PassportDriver>(a.Drivers);
        var cand = new List<PassportDriver>(b.Drivers);
        // Exact same driver instance (DEVPKEY_Device_InstanceId) is unambiguous, and the only way to tell apart
        // two identical-looking cards that carry different drivers.
        foreach (var x in a.Drivers.Where(d => d.InstanceId.Length > 0).ToList())
        {
            // If an instance ID appears more than once, candidates are taken in list order.
            var c = cand.FirstOrDefault(d => d.InstanceId.Length > 0 && string.Equals(d.InstanceId, x.InstanceId, StringComparison.OrdinalIgnoreCase));
            if (c == null) continue;
            rest.Remove(x); cand.Remove(c); Pair(x, c);
        }
        // Keys come from both sides and are sorted, so the grouped items follow key order after
        // any items from instance-ID pairs.
        var keys = rest.Select(Key).Concat(cand.Select(Key)).Distinct().OrderBy(x => x);
        foreach (var k in keys)
        {
            var ys = rest.Where(d => Key(d) == k).ToList();
            var zs = cand.Where(d => Key(d) == k).ToList();
            // Pair drivers that are exactly the same first.
            foreach (var x in ys.ToList())
            {
                var c = zs.FirstOrDefault(d => Sig(d) == Sig(x));
                if (c == null) continue;
                ys.Remove(x); zs.Remove(c); d.Unchanged++;
            }
            // A single leftover on each side is taken to be the same device.
            if (ys.Count == 1 && zs.Count == 1) { Pair(ys[0], zs[0]); continue; }
            if (ys.Count == 0) { foreach (var c in zs) d.Items.Add(new DiffItem("Added", c.Device, c.Class, c.Provider + " " + c.Version)); continue; }
            if (zs.Count == 0) { foreach (var x in ys) d.Items.Add(new DiffItem("Removed", x.Device, x.Class, x.Provider + " " + x.Version)); continue; }
            // Reached only when both sides have leftovers and one side has several. One item names
            // the first device and lists every version, and none of these drivers counts as
            // unchanged.
            d.Items.Add(new DiffItem("Ambiguous", ys[0].Device, ys[0].Class,
                $"{ys.Count} similar device(s) in the first and {zs.Count} in the second differ, and BridaZo cannot reliably tell which old device became which new one. " +
                $"First: {string.Join("; ", ys.Select(x => x.Version))}. Second: {string.Join("; ", zs.Select(c => c.Version))}."));
        }

        // Sets ignore case and collapse duplicate problem strings.
        var pa = new HashSet<string>(a.Problems, StringComparer.OrdinalIgnoreCase);
        var pb = new HashSet<string>(b.Problems, StringComparer.OrdinalIgnoreCase);
        foreach (var p in pb.Except(pa)) d.Items.Add(new DiffItem("ProblemAppeared", p, "", "not in the first snapshot"));
        foreach (var p in pa.Except(pb)) d.Items.Add(new DiffItem("ProblemCleared", p, "", "no longer reported"));

        // The architecture is compared only when both snapshots recorded one; the Windows string
        // below is compared exactly, while the model is compared ignoring case and only when both
        // are known.
        if (a.Architecture is { Os.Length: > 0 } archA && b.Architecture is { Os.Length: > 0 } archB && !archA.Os.Equals(archB.Os, StringComparison.OrdinalIgnoreCase))
            d.Items.Add(new DiffItem("PcChanged", "Windows architecture", "", archA.Os + " → " + archB.Os));
        if (a.Windows != b.Windows)
            d.Items.Add(new DiffItem("PcChanged", "Windows", "", a.Windows + " → " + b.Windows));
        if (!string.Equals(a.Model, b.Model, StringComparison.OrdinalIgnoreCase) && a.Model.Length > 0 && b.Model.Length > 0)
            d.Items.Add(new DiffItem("PcChanged", "PC model", "", a.Model + " → " + b.Model));

        return d;
    }
}
