/*
 * Builds ConnItem rows for Wi-Fi, Bluetooth and USB4/Thunderbolt, in that order, from one read of
 * the PnP device and driver lists. Run filters devices for each area and gets their facts from
 * DriverFacts. An area with no matching device gets a single Not detected row. For Wi-Fi, netsh
 * output is parsed once and applied to every adapter.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BridaZo.App.Tools;

// READ-ONLY check of the PC's Wi-Fi, Bluetooth and USB4/Thunderbolt support.
// Read through netsh.exe wlan show drivers and the PnP device list. They say what
// the driver reports, never what the hardware is.

public sealed record ConnItem(string Area, string Name, string Status, List<string> Facts, string Note);

public static class Connectivity
{
    public const string Supported = "Supported", Detected = "Detected",
        Problem = "Problem", NotDetected = "Not detected", Unknown = "Cannot determine";

    /// <summary>
    /// Alternatives are tried in order, so "802.11ac" matches whole before "a" is tried. Each type
    /// needs its own "802.11" prefix, so "802.11a/g/n" yields only "802.11a".
    /// </summary>
    private static readonly Regex Radio = new(@"802\.11(be|ax|ac|n|g|a|b)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// WPA3 is true if WPA3, SAE or OWE appears anywhere in the text. Radios are lowercased and
    /// deduplicated in first-seen order.
    /// </summary>
    public static (List<string> Radios, bool Wpa3) ParseNetsh(string text)
    {
        var wpa3 = Regex.IsMatch(text, @"WPA3|\bSAE\b|\bOWE\b", RegexOptions.IgnoreCase);
        var radios = Radio.Matches(text).Select(m => m.Value.ToLowerInvariant()).Distinct().ToList();
        return (radios, wpa3);
    }

    /// <summary>
    /// The highest generation in the set wins, so {"802.11a", "802.11ac"} gives the Wi-Fi 5 text.
    /// Only a, b or g are listed as they are, and an empty set gives "unknown".
    /// </summary>
    public static string WifiGeneration(IEnumerable<string> radios)
    {
        var set = radios.Select(x => x.ToLowerInvariant()).ToHashSet();
        if (set.Contains("802.11be")) return "Wi-Fi 7 (802.11be) reported by the driver";
        if (set.Contains("802.11ax")) return "Wi-Fi 6 / 6E (802.11ax) reported by the driver; 6 GHz support cannot be read from Windows";
        if (set.Contains("802.11ac")) return "Wi-Fi 5 (802.11ac) reported by the driver";
        if (set.Contains("802.11n")) return "Wi-Fi 4 (802.11n) reported by the driver";
        return set.Count > 0 ? "Older Wi-Fi (" + string.Join(", ", set) + ")" : "unknown";
    }

    /// <summary>
    /// A date that does not parse gives 0, so no age fact appears. For example, a date 800 days ago
    /// gives 800 / 365.25 ≈ 2.19, and DriverFacts prints "about 2 year(s) old".
    /// </summary>
    private static double AgeYears(string date)
    {
        if (!DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return 0;
        return (DateTime.Now - d).TotalDays / 365.25;
    }

    private static List<string> DriverFacts(PnpDevice d, List<PnpDriver> drivers)
    {
        var facts = new List<string>();
        // This takes the first driver whose InstanceId matches, ignoring case.
        var drv = drivers.FirstOrDefault(x => x.InstanceId.Equals(d.InstanceId, StringComparison.OrdinalIgnoreCase));
        if (drv != null)
        {
            // Empty Provider or Version parts are dropped, so Provider "" and Version "1.2" give
            // "Driver: 1.2, dated …".
            facts.Add("Driver: " + string.Join(" ", new[] { drv.Provider, drv.Version }.Where(x => x.Length > 0)) + ", dated " + drv.Date);
            var age = AgeYears(drv.Date);
            if (age >= 1) facts.Add($"The driver is about {Math.Floor(age)} year(s) old");
        }
        else facts.Add("Driver: Windows lists none for this device");
        if (d.ProblemCode != 0)
        {
            var meaning = Pnp.Explain(d.ProblemCode).Text;
            facts.Add("Windows reports: " + meaning);
        }
        return facts;
    }

    [SuppressMessage("Style", "IDE0037:Use inferred member name", Justification = "<Pending>")]
    public static List<ConnItem> Run()
    {
        var items = new List<ConnItem>();
        var pnp = Pnp.Devices();
        var drivers = Pnp.Drivers();
        // When the device query failed and returned nothing, the list comes back empty rather than
        // with a Not detected row for every area.
        if (Pnp.WmiFailed && pnp.Count == 0) return items;

        // Names with virtual, direct or miniport are dropped, so a "Wi-Fi Direct Virtual Adapter"
        // does not count as a physical adapter.
        var wifi = pnp.Where(d => d.Class.Equals("Net", StringComparison.OrdinalIgnoreCase) &&
            Regex.IsMatch(d.Name, @"wi-?fi|wireless|wlan|802\.11", RegexOptions.IgnoreCase) &&
            !Regex.IsMatch(d.Name, @"virtual|direct|miniport", RegexOptions.IgnoreCase)).ToList();
        if (wifi.Count == 0) items.Add(new ConnItem("Wi-Fi", "Wi-Fi", NotDetected, [],
            "No physical Wi-Fi adapter is listed. A desktop PC without Wi-Fi, or a Wi-Fi driver that is missing, looks the same here."));
        else
        {
            List<string> radios = [];
            bool wpa3 = false, haveDriver = false;
            try
            {
                // A nonzero exit code or an exception leaves radios empty. haveDriver is true only
                // when at least one radio type was parsed.
                var r = Pnp.Run("netsh.exe", "wlan show drivers", 20000);
                if (r.Code == 0) { (radios, wpa3) = ParseNetsh(r.Out); haveDriver = radios.Count > 0; }
            }
            catch { }
            foreach (var d in wifi)
            {
                var facts = DriverFacts(d, drivers);
                // A problem code outranks the netsh result. Supported needs the radio list;
                // otherwise the status is Detected.
                var status = d.ProblemCode != 0 ? Problem : haveDriver ? Supported : Detected;
                string note = "";
                if (haveDriver)
                {
                    facts.Add("Radio types the driver reports: " + string.Join(", ", radios));
                    facts.Add("Generation: " + WifiGeneration(radios));
                    facts.Add("WPA3: " + (wpa3 ? "the adapter/driver reports support (the network must support it too)" : "not reported by the driver"));
                    if (WifiGeneration(radios).StartsWith("Wi-Fi 7") && Environment.OSVersion.Version.Build < 26100)
                        note = "Wi-Fi 7 needs Windows 11 24H2 or later to be used.";
                }
                else note = "Windows did not return the adapter's capabilities (the WLAN service may be off), so the Wi-Fi generation cannot be determined.";
                items.Add(new ConnItem("Wi-Fi", d.Name, status, facts, note));
            }
        }

        // Only instance IDs starting with USB\, PCI\ or ACPI\ are kept.
        var bt = pnp.Where(d => d.Class.Equals("Bluetooth", StringComparison.OrdinalIgnoreCase) &&
            (d.InstanceId.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase) || d.InstanceId.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase) || d.InstanceId.StartsWith(@"ACPI\", StringComparison.OrdinalIgnoreCase))).ToList();
        if (bt.Count == 0) items.Add(new ConnItem("Bluetooth", "Bluetooth", NotDetected, [], "No Bluetooth adapter is listed."));
        foreach (var d in bt)
        {
            var facts = DriverFacts(d, drivers);
            // This is an OS build check only, so a Bluetooth row is never Supported.
            bool w11 = Environment.OSVersion.Version.Build >= 22621;
            facts.Add(w11 ? "Windows LE Audio platform: yes (Windows 11 22H2 or later)"
                          : "Windows LE Audio platform: no (needs Windows 11 22H2 or later)");
            facts.Add("This PC's LE Audio capability: cannot be determined");
            items.Add(new ConnItem("Bluetooth", d.Name, d.ProblemCode != 0 ? Problem : Detected, facts,
                "LE Audio also needs a suitable Bluetooth radio, audio codec and the maker's drivers. Windows does not say whether this PC has them, or which Bluetooth version the adapter implements. Check the maker's specifications."));
        }

        // Names are matched in any device class, and each match gets its own row.
        var conv = pnp.Where(d => Regex.IsMatch(d.Name, @"USB4|Thunderbolt", RegexOptions.IgnoreCase)).ToList();
        if (conv.Count == 0) items.Add(new ConnItem("USB4 / Thunderbolt", "USB4 / Thunderbolt", NotDetected, [],
            "No USB4 or Thunderbolt controller is listed. A PC without those ports shows nothing here, which is normal."));
        foreach (var d in conv) items.Add(new ConnItem("USB4 / Thunderbolt", d.Name, d.ProblemCode != 0 ? Problem : Detected, DriverFacts(d, drivers), ""));
        return items;
    }
}
