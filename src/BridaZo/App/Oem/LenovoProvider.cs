/*
 * Fetches the vendor's SCCM driver catalog and returns one pack for each win10 or win11 entry of
 * every Model whose Type list holds this machine type. The machine type is the first four
 * characters of ProductName, upper-cased. Every pack is recorded as 64-bit, with size 0 and an MD5
 * hash.
 */
using System.Globalization;
using System.Xml.Linq;

namespace BridaZo.App.Oem;

/// <summary>
/// Lenovo's SCCM driver catalog (download.lenovo.com/cdrt/td/catalogv2.xml): packs keyed by machine
/// type (first four characters of the product name), one entry per OS (win10 / win11).
/// </summary>
public sealed class LenovoProvider : IOemProvider
{
    public string Vendor => "Lenovo";
    public bool Handles(MachineInfo m) => m.Manufacturer.Contains("LENOVO", StringComparison.OrdinalIgnoreCase);

    public async Task<IReadOnlyList<OemPack>> FindAsync(MachineInfo m, CancellationToken ct = default)
    {
        var path = await CatalogCache.GetAsync("https://download.lenovo.com/cdrt/td/catalogv2.xml", "lenovo.xml", false, ct);
        return Parse(XDocument.Load(path), m);
    }

    public static IReadOnlyList<OemPack> Parse(XDocument doc, MachineInfo m)
    {
        var type = (m.ProductName ?? "").Trim();
        // Names shorter than four characters cannot form a type; "20XWCTO1WW" becomes "20XW".
        if (type.Length < 4) return Array.Empty<OemPack>();
        type = type[..4].ToUpperInvariant();

        var list = new List<OemPack>();
        foreach (var model in doc.Descendants("Model"))
        {
            // Type elements may sit anywhere under Model and are compared after trimming and
            // upper-casing.
            if (!model.Descendants("Type").Any(t => t.Value.Trim().ToUpperInvariant() == type)) continue;
            foreach (var cat in model.Elements("SCCM"))
            {
                // The os attribute must equal "win11" or "win10" exactly, case included; any other
                // value, or a missing attribute, skips the entry.
                int winVer = (string?)cat.Attribute("os") == "win11" ? 110 : (string?)cat.Attribute("os") == "win10" ? 100 : 0;
                if (winVer == 0) continue;
                // A missing or unreadable date attribute leaves the default value, which becomes
                // null in the pack.
                DateTime.TryParse((string?)cat.Attribute("date"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt);
                var md5 = (string?)cat.Attribute("md5") ?? "";
                // The download URL is the element's own text, and the title ends with the version
                // attribute, or with nothing when that attribute is absent.
                list.Add(new OemPack("Lenovo", "Lenovo driver pack — " + MachineInfo.LabelOf(winVer) + " " + (string?)cat.Attribute("version"),
                    cat.Value.Trim(), 0, md5, "MD5", dt == default ? null : dt, winVer, 64, "exe"));
            }
        }
        return list;
    }
}
