/*
 * Finds the official NVIDIA driver download for a named GPU by querying NVIDIA's lookup services.
 * ProductsAsync builds a list of products, each tagged with a Psid and Pfid. It fetches a
 * top-level list, then each entry's products with bounded parallelism, and caches a complete
 * result on disk for seven days. FindAsync matches the GPU name against that list and insists on
 * exactly one match. It then queries the driver service per dch value and turns the first usable
 * answer into an OemPack whose link passes OemInstaller.HostAllowed.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using BridaZo.App.Tools;

namespace BridaZo.App.Oem;

/// <summary>
/// NVIDIA drivers straight from NVIDIA: NVIDIA's own driver-lookup API returns the package link
/// for the card. No catalog is involved.
/// </summary>
public static class NvidiaProvider
{
    static readonly HttpClient Http;
    const string Api = "https://www.nvidia.com/Download/API/lookupValueSearch.aspx";
    const string Svc = "https://gfwsl.geforce.com/services_toolkit/services/com/nvidia/services/AjaxDriverService.php";
    static string CachePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "BridaZo", "oem", "nvidia-products.json");

    static NvidiaProvider()
    {
        Http = Net.Client(TimeSpan.FromSeconds(40));
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0) BridaZo");
    }

    // (name, value) pairs from NVIDIA's lookup XML
    static List<(string Name, string Value)> Values(string xml) =>
        Regex.Matches(xml, @"<Name>(.*?)</Name>\s*<Value>(\d+)</Value>", RegexOptions.Singleline)
             .Select(m => (WebUtility.HtmlDecode(m.Groups[1].Value.Trim()), m.Groups[2].Value)).ToList();

    // Serialized as the cache file.
    sealed record Prod(string Name, int Psid, int Pfid);

    static async Task<List<Prod>> ProductsAsync(CancellationToken ct)
    {
        try
        {
            // A missing, week-old or unreadable cache falls through to a fresh fetch, because any
            // read or parse error is swallowed here.
            if (File.Exists(CachePath) && DateTime.UtcNow - File.GetLastWriteTimeUtc(CachePath) < TimeSpan.FromDays(7))
                return JsonSerializer.Deserialize<List<Prod>>(File.ReadAllText(CachePath))!;
        }
        catch { }

        var all = new List<Prod>();
        // At most four per-series requests run at once.
        var gate = new SemaphoreSlim(4);
        int failed = 0;
        // Each value from this first response becomes the ParentID of a TypeID=3 request below,
        // and is stored as Psid on every product it returns.
        var seriesJson = await Http.GetStringAsync($"{Api}?TypeID=2&ParentID=1", ct);
        var tasks = Values(seriesJson).Select(async s =>
        {
            await gate.WaitAsync(ct);
            try
            {
                // Up to three attempts, waiting 400, 800 and then 1200 ms after each failure. A
                // cancelled token makes the delay itself throw, so cancellation escapes the retry
                // loop.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        var json = await Http.GetStringAsync($"{Api}?TypeID=3&ParentID={s.Value}", ct);
                        var items = Values(json);
                        // Several tasks append to the shared list at once, so the lock keeps
                        // List.Add from racing.
                        lock (all)
                            foreach (var it in items) all.Add(new Prod(it.Name, int.Parse(s.Value), int.Parse(it.Value)));
                        return;
                    }
                    catch { await Task.Delay(400 * (attempt + 1), ct); }
                }
                Interlocked.Increment(ref failed);   // only a family that never answered counts as a miss
            }
            finally { gate.Release(); }
        });
        await Task.WhenAll(tasks);
        // Never cache a partial fetch — one bad run must not hide GeForce cards for a week.
        if (failed == 0 && all.Count > 0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            File.WriteAllText(CachePath, JsonSerializer.Serialize(all));
        }
        // A partial list is still used for this call; it is just not written to the cache.
        return all;
    }

    /// <summary>NVIDIA's osID for this machine.</summary>
    internal static int OsId(MachineInfo m) => m.OsRank switch
    {
        110 => 135,
        100 => m.Is64Bit ? 57 : 56,
        80 or 81 => m.Is64Bit ? 41 : 40,
        70 => m.Is64Bit ? 19 : 18,
        60 => m.Is64Bit ? 10 : 9,
        _ => m.Is64Bit ? 7 : 6
    };

    /// <summary>The official package for a card, or null when NVIDIA's list cannot settle it (never fabricated).</summary>
    public static async Task<OemPack?> FindAsync(string gpuName, MachineInfo m, CancellationToken ct = default)
    {
        if (Arch.IsArm64Os) return null;
        // Strips a leading "NVIDIA " in any case, so "NVIDIA GeForce X" and "GeForce X" compare
        // equal. The same stripping is applied to product names below.
        var name = Regex.Replace(gpuName ?? "", @"^NVIDIA\s+", "", RegexOptions.IgnoreCase).Trim();
        if (name.Length == 0) return null;
        var list = await ProductsAsync(ct);
        // Only exact, case-insensitive names match. Repeats with the same (Psid, Pfid) collapse,
        // so a product listed twice still counts as one hit.
        var hits = list.Where(p => string.Equals(Regex.Replace(p.Name, @"^NVIDIA\s+", "", RegexOptions.IgnoreCase).Trim(),
                                                 name, StringComparison.OrdinalIgnoreCase))
                       .GroupBy(p => (p.Psid, p.Pfid)).Select(g => g.First()).ToList();
        if (hits.Count != 1) return null; // the same ambiguity rule as every other path — never guess between siblings
        int osId = OsId(m);
        Prod prod = hits[0];
        // With OsRank 100 or higher on 64-bit, dch=1 is asked first and dch=0 second; otherwise
        // only dch=0 is asked.
        foreach (int dch in (m.OsRank >= 100 && m.Is64Bit) ? new[] { 1, 0 } : new[] { 0 })
        {
            var api = $"{Svc}?func=DriverManualLookup&psid={prod.Psid}&pfid={prod.Pfid}&osID={osId}&languageCode=1033&beta=0&isWHQL=0&dch={dch}&sort1=0&numberOfResults=1";
            try
            {
                // Any network error, unexpected JSON shape or missing property lands in the empty
                // catch and moves on to the next dch value.
                using var doc = JsonDocument.Parse(await Http.GetStringAsync(api, ct));
                var info = doc.RootElement.GetProperty("IDS")[0].GetProperty("downloadInfo");
                if (info.GetProperty("Success").GetString() != "1") continue;
                // The link is unescaped and upgraded to https, then given the installer's own host
                // check, so a link the installer would refuse is dropped here.
                var url = Uri.UnescapeDataString(info.GetProperty("DownloadURL").GetString() ?? "").Replace("http://", "https://");
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                    || uri.Scheme != Uri.UriSchemeHttps || !OemInstaller.HostAllowed("NVIDIA", uri.Host)) continue;
                var sizeText = info.TryGetProperty("DownloadURLFileSize", out var sz) ? sz.GetString() ?? "" : "";
                // Takes the first number in the size text. For example, "512.3 MB" gives 512.3,
                // which becomes about 537,186,713 bytes; text that cannot be parsed leaves mb at
                // 0.
                double.TryParse(Regex.Match(sizeText, @"[\d.]+").Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var mb);
                DateTime.TryParse(info.TryGetProperty("ReleaseDateTime", out var rd) ? rd.GetString() : null,
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt);
                // A release date that could not be parsed stays default and is passed on as null.
                return new OemPack("NVIDIA", "NVIDIA driver " + info.GetProperty("Version").GetString() + " for " + prod.Name,
                    url, (long)(mb * 1024 * 1024), "", "", dt == default ? null : dt, m.OsRank, m.Is64Bit ? 64 : 32, "nvidia");
            }
            catch { }
        }
        return null;
    }
}
