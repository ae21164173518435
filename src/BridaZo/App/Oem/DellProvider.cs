/*
 * Finds Dell driver packs for a machine. FindAsync fetches the catalog through CatalogCache, which
 * downloads and expands the CAB at most once a day, and hands the loaded XML to Parse. Parse keeps
 * each Windows DriverPackage whose models match the machine and emits one OemPack per supported OS
 * and architecture it lists. The choice among those packs is left to OemPick.Best.
 */
using System.Xml.Linq;

namespace BridaZo.App.Oem;

// Dell's catalog is one CAB holding one XML file: each DriverPackage carries the models
// it targets and its size, hash and date. A pack matches by system ID
// (Win32_ComputerSystem.SystemSKUNumber) or by model name.
public sealed class DellProvider : IOemProvider
{
    private const string CatalogCab = "https://downloads.dell.com/catalog/DriverPackCatalog.cab";

    public string Vendor => "Dell";
    public bool Handles(MachineInfo m) => m.Manufacturer.Contains("Dell", StringComparison.OrdinalIgnoreCase);

    public async Task<IReadOnlyList<OemPack>> FindAsync(MachineInfo m, CancellationToken ct = default)
    {
        var path = await CatalogCache.GetAsync(CatalogCab, "dell.xml", cab: true, ct);
        return Parse(XDocument.Load(path), m);
    }

    // Offline-testable. A pack without a SHA256 hash falls back to its MD5 hash.
    public static IReadOnlyList<OemPack> Parse(XDocument doc, MachineInfo m)
    {
        var root = doc.Root!;
        var baseUrl = (string?)root.Attribute("baseLocation") ?? "downloads.dell.com";
        var packs = new List<OemPack>();

        // Only direct children of the root are read, matched by local name so any XML namespace on
        // the catalog is ignored.
        foreach (var p in root.Elements().Where(e => e.Name.LocalName == "DriverPackage"))
        {
            if (!string.Equals((string?)p.Attribute("type"), "win", StringComparison.OrdinalIgnoreCase)) continue;

            var models = p.Descendants().Where(e => e.Name.LocalName == "Model").ToList();
            var model = OemPick.Norm(m.Model);
            // Because && binds tighter than ||, a model matches when a non-empty SKU equals its
            // systemID, or when its normalised name equals the normalised model. The name test
            // applies only when the normalised model is longer than three characters, so a blank
            // or very short model name never matches. For example, "Latitude 5420" normalises to
            // "latitude5420".
            if (!models.Any(mod =>
                    !string.IsNullOrEmpty(m.Sku) &&
                    string.Equals((string?)mod.Attribute("systemID"), m.Sku, StringComparison.OrdinalIgnoreCase)
                    || model.Length > 3 && OemPick.Norm((string?)mod.Attribute("name")) == model))
                continue;

            var hash = p.Descendants()
                        .Where(e => e.Name.LocalName == "Hash" && (string?)e.Attribute("algorithm") == "SHA256")
                        .Select(e => e.Value.Trim()).FirstOrDefault();
            var path = (string?)p.Attribute("path") ?? "";
            if (path.Length == 0) continue;

            // An unparsable date stays default and is reported as null; an unparsable size stays
            // 0.
            DateTime.TryParse((string?)p.Attribute("dateTime"),
                              System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date);
            long.TryParse((string?)p.Attribute("size"), out var size);

            // Each known OS code and architecture pair yields its own pack sharing the URL, size
            // and hash; unknown ones are skipped. The ranks mirror MachineInfo.RankOf.
            foreach (var o in p.Descendants().Where(e => e.Name.LocalName == "OperatingSystem"))
            {
                var os = (string?)o.Attribute("osCode") switch
                {
                    "Windows11" => 110,
                    "Windows10" => 100,
                    "Windows8.1" => 81,
                    "Windows8" => 80,
                    "Windows7" => 70,
                    "Vista" => 60,
                    "XP" => 50,
                    _ => 0,
                };
                if (os == 0) continue;
                var bits = (string?)o.Attribute("osArch") switch { "x86" => 32, "x64" => 64, _ => 0 };
                if (bits == 0) continue;

                // Kind is "cab" for a .cab path and "exe" for anything else.
                packs.Add(new OemPack("Dell", $"Dell driver pack — {MachineInfo.LabelOf(os)}" + (bits == 32 ? " 32-bit" : " 64-bit"),
                    $"https://{baseUrl}/{path}", size, hash ?? (string?)p.Attribute("hashMD5") ?? "",
                    hash is null ? "MD5" : "SHA256",
                    date == default ? null : date, os, bits,
                    path.EndsWith(".cab", StringComparison.OrdinalIgnoreCase) ? "cab" : "exe"));
            }
        }
        return packs;
    }
}
