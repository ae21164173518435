using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace BridaZo.App.Tools;

/// <summary>Finds the old copies of drivers that Windows keeps in its driver store and lets
/// them be uninstalled. Every old copy is a complete driver sitting on disk; after a few
/// driver updates these pile up to gigabytes.
///
/// A package is only ever proposed when it is safe: the driver in it is not the one running
/// on any device, and a newer version of the same driver is still in the store. Windows may
/// still refuse to remove one, which the kept count says (pnputil leaves those behind); a package
/// whose folder disappears afterwards was removed and is counted as freed.</summary>
public static class StoreCleanup
{
    private static string Win => Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows";
    public static List<OldPackage> Find(Action<double, string> progress)
    {
        progress(0.02, "Reading the drivers your devices use…");
        // Published names, lowercased to match the store list; devices that report no INF name are
        // left out.
        var inUse = Pnp.Drivers().Select(d => d.InfName.ToLowerInvariant())
                    .Where(n => n.Length > 0).ToHashSet();
        // Checked after the query because a failed query would leave drivers in use out of the
        // set, and Pick would then offer them for removal.
        if (Pnp.WmiFailed) throw new InvalidOperationException("Windows did not answer the driver query.");

        // Index the store: the published name lives in a folder called "x.inf_<architecture>_<hash>",
        // the original name is inside the file. Match the two by content.
        progress(0.12, "Indexing the Windows driver store…");
        var driverStore = Path.Combine(Win, "System32", "DriverStore", "FileRepository");
        var folders = Directory.Exists(driverStore) ? Directory.GetDirectories(driverStore) : Array.Empty<string>();
        // Maps content hash to store folder. When identical files sit in two folders, the last
        // folder seen wins; unreadable files are skipped.
        var byHash = new Dictionary<string, string>();
        for (int f = 0; f < folders.Length; f++)
        {
            foreach (var inf in Directory.GetFiles(folders[f], "*.inf"))
                try { byHash[Hash(inf)] = folders[f]; } catch { }
            if (f % 20 == 0) progress(0.12 + 0.48 * f / Math.Max(1, folders.Length), "Indexing the Windows driver store…");
        }

        progress(0.62, "Comparing driver versions…");
        var all = new List<(string Pub, string Orig, string Cls, string Prov, Version Ver, string VerText, string Date, string Folder)>();
        foreach (var published in Directory.GetFiles(Path.Combine(Win, "INF"), "oem*.inf"))
        {
            try
            {
                // An oem*.inf is tied to its store folder only by identical bytes; one with no
                // matching copy is never offered.
                if (!byHash.TryGetValue(Hash(published), out var folder)) continue;
                var text = File.ReadAllText(published);
                var m = DriverVer.Match(text);
                // Copies without a DriverVer version that Version can parse are left out.
                if (!m.Success || !Version.TryParse(m.Groups[2].Value, out var v)) continue;
                // The driver's own name is the folder name up to ".inf_": "foo.inf_amd64_1a2b"
                // gives "foo.inf".
                var orig = Path.GetFileName(folder).Split(".inf_")[0] + ".inf";
                all.Add((Path.GetFileName(published).ToLowerInvariant(), orig.ToLowerInvariant(),
                    Clean(ClassLine.Match(text)), Clean(ProviderLine.Match(text)),
                    v, m.Groups[2].Value, m.Groups[1].Value.Trim(), folder));
            }
            catch { }
        }

        progress(0.8, "Measuring how much space old drivers take…");
        // Folder sizes are measured only for the picked packages, not for the whole store.
        var olds = Pick(all.Select(p => new StorePackage(p.Pub, p.Orig, p.Cls, p.Prov, p.Ver, p.VerText, p.Date, p.Folder)), inUse)
                   .Select(p => p with { Bytes = Size(p.Folder) })
                   .ToList();
        progress(1, "Done");
        // Largest first.
        return olds.OrderByDescending(p => p.Bytes).ToList();
    }

    /// <summary>A driver copy in the store. <paramref name="Pub"/> is the published name,
    /// <paramref name="Orig"/> the driver's own name, <paramref name="Cls"/>/<paramref name="Prov"/>
    /// its class and provider, <paramref name="Folder"/> where the files are.</summary>
    public sealed record StorePackage(
        string Pub, string Orig, string Cls, string Prov,
        Version Ver, string VerText, string Date, string Folder);

    /// <summary>From every copy of every driver, the ones it is safe to remove: the driver
    /// running on a device is never one of them, and a driver is only offered when a newer
    /// copy of the same one is still in the store.</summary>
    public static List<OldPackage> Pick(IEnumerable<StorePackage> all, ISet<string> inUse)
    {
        var olds = new List<OldPackage>();
        // A driver is its name, class and provider together, compared case-insensitively; the same
        // INF name from another provider is a separate group.
        foreach (var g in all.GroupBy(p => (p.Orig.ToLowerInvariant(), p.Cls.ToLowerInvariant(), p.Prov.ToLowerInvariant())))
        {
            // Every copy equal to this version stays, so a group with one copy, or with only equal
            // versions, offers nothing.
            var newest = g.Max(p => p.Ver);
            foreach (var p in g)
            {
                if (p.Ver >= newest) continue;                       // the newest copy is always kept
                if (inUse.Contains(p.Pub.ToLowerInvariant())) continue;  // never the one running on a device
                // Bytes is 0 here; Find fills it in.
                olds.Add(new OldPackage(p.Pub, p.Orig, p.Cls, p.Prov, p.VerText, p.Date, newest.ToString(), p.Folder, 0));
            }
        }
        return olds;
    }

    /// <summary>Removes the chosen packages; a restore point is taken first. Returns how
    /// many were removed and how much space that gives back.</summary>
    public static (int Removed, long Freed, int Kept) Remove(IReadOnlyList<OldPackage> packages, Action<double, string> progress)
    {
        progress(0.02, "Creating a restore point…");
        // Taken before any pnputil call.
        RestorePoint.Ensure("Before BridaZo cleanup");
        int removed = 0, kept = 0;
        long freed = 0;
        for (int i = 0; i < packages.Count; i++)
        {
            var p = packages[i];
            // Runs from 0.1 toward 1; an empty list never enters the loop.
            progress(0.1 + 0.9 * i / packages.Count, $"Removing {p.OriginalInf} {p.Version}…");
            // DeleteDriver picks the command syntax (ModernPnpUtil); both forms delete by published name.
            var code = Pnp.DeleteDriver(p.PublishedInf);
            // Windows refuses to remove a driver while a device is using it: pnputil says so
            // and leaves the package in the store. The copy is kept by the OS, not by us.
            if (code == 0 && !Directory.Exists(p.Folder)) { removed++; freed += p.Bytes; continue; }
            // A non-zero exit code, or a zero exit code with the folder still present, counts as
            // kept. Freed space uses Bytes as measured before removal.
            kept++;
        }
        progress(1, "Done");
        HistoryLog.Add("Old drivers removed", $"{removed} package(s), {Gb(freed)} freed{(kept > 0 ? $", {kept} kept by Windows" : "")}");
        return (removed, freed, kept);
    }

    /// <summary>
    /// Below 1 GiB whole megabytes, otherwise one decimal: 524288000 gives "500 MB", 1610612736
    /// gives "1.5 GB".
    /// </summary>
    public static string Gb(long bytes) => bytes < (1L << 30)
        ? $"{bytes / 1048576.0:0} MB" : $"{bytes / (1024.0 * 1024 * 1024):0.0} GB";

    private static readonly Regex DriverVer = new(@"^\s*DriverVer\s*=\s*([^,;\r\n]*)\s*,\s*([0-9.]+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
    private static readonly Regex ClassLine = new(@"^\s*Class\s*=\s*([^;\r\n]+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
    private static readonly Regex ProviderLine = new(@"^\s*Provider\s*=\s*([^;\r\n]+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);

    /// <summary>
    /// A missing line gives "", so packages lacking it group only with each other.
    /// </summary>
    private static string Clean(Match m) => m.Success ? m.Groups[1].Value.Trim().Trim('"') : "";

    /// <summary>
    /// Reads the whole file; the result is uppercase hex of SHA-256.
    /// </summary>
    private static string Hash(string file) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)));

    private static long Size(string dir)
    {
        // An unreadable folder counts as 0 bytes instead of failing the scan.
        try { return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length); }
        catch { return 0; }
    }
}
