using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BridaZo.App.Tools;

namespace BridaZo.App.Oem;

// The catalogs are downloaded once into ProgramData and kept for a day. A CAB is
// expanded with extrac32 and its XML file kept; anything else is kept as downloaded.
internal static class CatalogCache
{
    private static readonly HttpClient Http = Net.Client(TimeSpan.FromSeconds(90));

    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BridaZo", "oem");

    // Returns the local file for `url`: the extracted XML for a CAB, the downloaded
    // file itself for anything else.
    public static async Task<string> GetAsync(string url, string fileName, bool cab, CancellationToken ct)
    {
        Directory.CreateDirectory(Dir);
        var xml = Path.Combine(Dir, fileName);
        // A catalog is a snapshot someone publishes on a schedule; a day is fresh enough,
        // and it keeps the run offline-capable once it has gone through once.
        if (File.Exists(xml) && DateTime.UtcNow - File.GetLastWriteTimeUtc(xml) < TimeSpan.FromHours(24))
            return xml;

        // The random suffix keeps parallel runs from sharing temp files or extraction folders.
        var uniq = Guid.NewGuid().ToString("N")[..8];
        var tmp = Path.Combine(Dir, fileName + "." + uniq + (cab ? ".cab" : ".tmp"));
        using (var r = await Http.GetAsync(url, ct))
        {
            r.EnsureSuccessStatusCode();
            await using var f = File.Create(tmp);
            await r.Content.CopyToAsync(f, ct);
        }

        string keep;
        if (cab)
        {
            var extractDir = Path.Combine(Dir, "x_" + uniq);
            Directory.CreateDirectory(extractDir);
            // The exit code is not looked at. Extraction counts as done only if an XML file turns
            // up, and only the first one found is kept.
            Run("extrac32.exe", $"/Y /E /L \"{extractDir}\" \"{tmp}\"");
            var found = Directory.GetFiles(extractDir, "*.xml", SearchOption.AllDirectories).FirstOrDefault()
                ?? throw new InvalidOperationException("Catalog could not be opened.");
            keep = Path.Combine(Dir, fileName + "." + uniq + ".xml");
            File.Copy(found, keep, true);
            File.Delete(tmp);
            Directory.Delete(extractDir, true);
        }
        else keep = tmp;
        // The cached file is replaced in one move after the new copy is complete. A failed
        // download or extraction therefore leaves the previous catalog in place.
        File.Move(keep, xml, true);
        return xml;
    }

    /// <summary>
    /// Blocks until the process exits, with no timeout.
    /// </summary>
    public static int Run(string exe, string args)
    {
        var psi = new ProcessStartInfo(Pnp.Resolve(exe), args) { UseShellExecute = false, CreateNoWindow = true };
        using var p = Process.Start(psi)!;
        p.WaitForExit();
        return p.ExitCode;
    }
}
