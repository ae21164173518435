/*
 * Fetches the vendor's driver-pack XML catalog through CatalogCache and returns every pack whose
 * system-id list contains this machine's board id. FindAsync only loads the cached file and hands
 * the document to the static Parse, which works on any loaded document. Parse first indexes
 * SoftPaq elements by Id, then walks each ProductOSDriverPack entry, joins it to its SoftPaq
 * through SoftPaqId, and keeps it only if both the Windows version and the 32/64-bit architecture
 * can be read. Elements are matched by local name, so the catalog's XML namespace does not affect
 * any lookup.
 */
using System.Globalization;
using System.Xml.Linq;

namespace BridaZo.App.Oem;

/// <summary>
/// HP's client driver pack catalog (ftp.hp.com/pub/caps-softpaq/cmit/HPClientDriverPackCatalog.cab),
/// matched against the machine's board id (SystemId).
/// </summary>
public sealed class HpProvider : IOemProvider
{
    public string Vendor => "HP";
    public bool Handles(MachineInfo m) => m.Manufacturer.StartsWith("HP", StringComparison.OrdinalIgnoreCase)
                                          || m.Manufacturer.Contains("Hewlett", StringComparison.OrdinalIgnoreCase);

    public async Task<IReadOnlyList<OemPack>> FindAsync(MachineInfo m, CancellationToken ct = default)
    {
        var path = await CatalogCache.GetAsync("https://ftp.hp.com/pub/caps-softpaq/cmit/HPClientDriverPackCatalog.cab",
                                               "hp.xml", true, ct);
        return Parse(XDocument.Load(path), m);
    }

    public static IReadOnlyList<OemPack> Parse(XDocument doc, MachineInfo m)
    {
        // The board id is trimmed and lower-cased to compare with the lower-cased catalog lists;
        // with no board id nothing can match, so an empty list is returned at once.
        string board = (m.BoardId ?? "").Trim().ToLowerInvariant();
        if (board.Length == 0) return Array.Empty<OemPack>();

        // The result is keyed by Id, ignoring case; SoftPaqs with a blank or missing Id are
        // dropped, and GroupBy keeps only the first element in document order for a repeated Id,
        // so ToDictionary never sees a duplicate key.
        var softpaqs = doc.Descendants().Where(e => e.Name.LocalName == "SoftPaq")
            .Select(e => (Id: e.Elements().FirstOrDefault(x => x.Name.LocalName == "Id")?.Value.Trim() ?? "", E: e))
            .Where(x => x.Id.Length > 0).GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().E, StringComparer.OrdinalIgnoreCase);

        // Returns the trimmed text of the first direct child with that local name, or "" when
        // there is none, so callers never get null.
        string V(XElement e, string t)
            => e.Elements().FirstOrDefault(x => x.Name.LocalName == t)?.Value.Trim() ?? "";

        var list = new List<OemPack>();
        foreach (var p in doc.Descendants().Where(e => e.Name.LocalName == "ProductOSDriverPack"))
        {
            // SystemId holds a comma-separated list: "8549, 854A" becomes ["8549", "854a"], so
            // board "854a" matches by exact equality, not by prefix.
            var boards = V(p, "SystemId").ToLowerInvariant().Split(',').Select(s => s.Trim());
            if (!boards.Contains(board)) continue;
            if (!softpaqs.TryGetValue(V(p, "SoftPaqId"), out var sp)) continue;

            // "8\.1" comes before "8" in the alternation, so "Windows 8.1" yields "8.1" (81)
            // rather than "8"; "Windows 10 64-bit" yields "10" and maps to 100.
            var os = System.Text.RegularExpressions.Regex.Match(V(p, "OSName"),
                @"Windows\s+(11|10|8\.1|8|7|Vista|XP)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!os.Success) continue;
            int winVer = os.Groups[1].Value switch { "11" => 110, "10" => 100, "8.1" => 81, "8" => 80, "7" => 70, "Vista" => 60, _ => 50 };

            var arch = V(p, "Architecture");
            // "64-bit" gives 64 and "32-bit" gives 32; any other architecture text gives 0 and the
            // entry is skipped.
            int bits = arch.StartsWith("32") ? 32 : arch.StartsWith("64") ? 64 : 0;
            if (bits == 0) continue;

            // A failed parse leaves the default date, stored as null, and a failed size parse
            // leaves 0; SHA256 is used when present, otherwise MD5, and the algorithm label
            // follows the same choice.
            DateTime.TryParse(V(sp, "DateReleased"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt);
            long.TryParse(V(sp, "Size"), out var size);
            var sha = V(sp, "SHA256");
            list.Add(new OemPack("HP", V(sp, "Name"), V(sp, "Url"), size,
                sha.Length > 0 ? sha : V(sp, "MD5"), sha.Length > 0 ? "SHA256" : "MD5",
                dt == default ? null : dt, winVer, bits, "exe"));
        }
        return list;
    }
}
