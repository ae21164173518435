/*
 * Loads a gzip-compressed JSON resource embedded in the assembly into hash sets, dictionaries and
 * a name-range list, then classifies a driver against them. Match tries exact Authenticode and
 * file SHA-256 lookups first, then Microsoft file-name and version ranges, and returns the first
 * hit as a level and an explanation. The data is built once, on first access to Current, and
 * cached. If loading fails, the instance stays empty or partly filled, and lookups that find
 * nothing return NoMatch.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;

namespace BridaZo.App.Tools;

/// <summary>
/// The frozen-in-the-build copy of Microsoft's recommended driver block rules + LOLDrivers.
/// Matching is hash-exact (and, for Microsoft, file name + version ranges), which
/// works fully offline. </summary>
public sealed class BlocklistData
{
    public int Count => _msAuth.Count + _msNames.Count + _vuln.Count + _mal.Count;

    /// <summary>
    /// The order sets precedence. A Microsoft Authenticode hit wins, then LOLDrivers malicious
    /// beats LOLDrivers vulnerable. Hash lookups use the default ordinal, case-sensitive string
    /// comparer, so the hash text must match the stored case exactly.
    /// </summary>
    public (string Level, string Detail) Match(string? sha256, string? authentihash, string fileName, string fileVersion)
    {
        if (authentihash != null && _msAuth.Contains(authentihash))
            return ("KnownVulnerable", "Microsoft's recommended driver block rules list this exact file (Authenticode SHA-256).");
        if (authentihash != null && _amal.TryGetValue(authentihash, out var am))  return ("KnownMalicious", $"LOLDrivers lists this exact file as a malicious driver ({am}).");
        if (sha256 != null && _mal.TryGetValue(sha256, out var m))                return ("KnownMalicious", $"LOLDrivers lists this exact file as a malicious driver ({m}).");
        if (authentihash != null && _avuln.TryGetValue(authentihash, out var av)) return ("KnownVulnerable", $"LOLDrivers lists this exact file as a known vulnerable driver ({av}).");
        if (sha256 != null && _vuln.TryGetValue(sha256, out var v))               return ("KnownVulnerable", $"LOLDrivers lists this exact file as a known vulnerable driver ({v}).");
        // Microsoft's file-name + version ranges (File Attribute: InternalName + FileVersion)
        var n = fileName.ToLowerInvariant();
        foreach (var r in _msNames)
            if (r.Name == n
                && Version.TryParse(fileVersion, out var fv)
                && Version.TryParse(r.Min, out var lo) && Version.TryParse(r.Max, out var hi)
                && fv >= lo && fv <= hi)
                return ("KnownVulnerable", $"Microsoft's recommended block rules list this file name and version ({r.Label}).");
        return ("NoMatch", "No exact match found in the rules and lists BridaZo evaluates. This does not prove the driver is safe, or that Microsoft would allow it under every App Control policy.");
    }

    static BlocklistData? _cur;
    /// <summary>
    /// Load runs on the first read. Its result is cached even when it is empty after a failure.
    /// </summary>
    public static BlocklistData Current => _cur ??= Load();
    readonly HashSet<string> _msAuth = new(); readonly Dictionary<string, string> _vuln = new(); readonly Dictionary<string, string> _mal = new();
    readonly Dictionary<string, string> _avuln = new(), _amal = new();
    readonly List<MsName> _msNames = new();

    public List<BlocklistSource> Sources { get; } = new();

    static BlocklistData Load()
    {
        // Rows with fewer than two items are ignored. If a key appears twice, the later row
        // overwrites the earlier one. The second item is the label that Match shows in
        // parentheses.
        static void Fill(Dictionary<string, string> to, List<List<string>> from) { foreach (var l in from) if (l.Count >= 2) to[l[0]] = l[1]; }
        var d = new BlocklistData();
        try
        {
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("BridaZo.Blocklist.json.gz");
            // A missing resource yields an instance with no entries and no Sources.
            if (s == null) return d;
            using var gz = new GZipStream(s, CompressionMode.Decompress);
            // Case-insensitive binding lets camel-case JSON keys fill the PascalCase properties of
            // Raw.
            var raw = JsonSerializer.Deserialize<Raw>(gz, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (raw == null) return d;
            foreach (var a in raw.MsAuth) d._msAuth.Add(a);
            d._msNames.AddRange(raw.MsNames);
            Fill(d._vuln, raw.LolVuln); Fill(d._mal, raw.LolMal); Fill(d._avuln, raw.LolAuthVuln); Fill(d._amal, raw.LolAuthMal);
            foreach (var src in raw.Sources)
            {
                // Every source gets the same build stamp, taken from the top level of the file.
                src.Built = raw.Built;
                // Say plainly which part of a source BridaZo actually evaluates -- a row
                // that merely matched a hash would otherwise imply signer-based rules are in.
                src.Coverage = src.Name.StartsWith("Microsoft")
                    ? "Exact Authenticode SHA-256 rules and file name + version rules are evaluated. " +
                      "Signer / file-attribute rules and page-hash rules are not."
                    : "Exact file SHA-256 and Authenticode SHA-256 matches only.";
                // For sources not named Microsoft, the count covers only the file-hash
                // dictionaries.
                src.Entries = src.Name.StartsWith("Microsoft") ? d._msAuth.Count + d._msNames.Count : d._vuln.Count + d._mal.Count;
                d.Sources.Add(src);
            }
        }
        catch { /* a broken local resource must not block the audit */ }
        // If an exception occurs partway through, entries added before it remain in the returned
        // instance.
        return d;
    }
    /// <summary>
    /// When Min or Max is absent, it defaults to the widest four-part version range, so the name
    /// matches any parseable version.
    /// </summary>
    public sealed class MsName { public string Label { get; set; } = ""; public string Name { get; set; } = ""; public string Min { get; set; } = "0.0.0.0"; public string Max { get; set; } = "65535.65535.65535.65535"; }
    private sealed class Raw
    {
        public string Built { get; set; } = "";
        public List<BlocklistSource> Sources { get; set; } = new();
        public List<string> MsAuth { get; set; } = new();
        public List<MsName> MsNames { get; set; } = new();
        /// <summary>
        /// Each inner list is read as [hash, label].
        /// </summary>
        public List<List<string>> LolVuln { get; set; } = new();
        public List<List<string>> LolMal { get; set; } = new();
        public List<List<string>> LolAuthVuln { get; set; } = new();
        public List<List<string>> LolAuthMal { get; set; } = new();
    }
}
