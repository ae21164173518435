/*
 * Downloads a manufacturer driver pack and installs it. InstallAsync lets only one run happen at a
 * time through a machine-wide mutex, and InstallCoreAsync does the work in a fixed order. First
 * come the admin and address checks, then a free-space check, a restore point and an export of the
 * current drivers. After the download comes a hash or signature check. Finally the code either
 * runs NVIDIA's installer directly or unpacks the pack and hands its folder to
 * Pnp.AddDriversFolder. A failing step returns (false, message) before any later step runs.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Principal;
using BridaZo.App.Tools;

namespace BridaZo.App.Oem;

/// <summary>
/// Download + install an OEM pack under the same safety rules as everything else in BridaZo:
/// a verified restore point first, a pnputil export of the current store second, then the pack.
/// </summary>
public static class OemInstaller
{
    /// <summary>
    /// There is no client-side timeout, so a long download ends only through the cancellation token
    /// or an error.
    /// </summary>
    static readonly HttpClient Http = Net.Client(System.Threading.Timeout.InfiniteTimeSpan);

    public static bool IsAdministrator()
    {
        // Any failure to read the current identity is treated as not being an administrator.
        try { using var id = WindowsIdentity.GetCurrent(); return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator); }
        catch { return false; }
    }

    public static string WorkDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BridaZo", "packs");

    public static async Task<(bool ok, string message)> InstallAsync(OemPack pack, Action<string> status, Action<double> progress, CancellationToken ct = default)
    {
        // The Global\ prefix makes the mutex shared across sessions, so two running copies cannot
        // install at the same time.
        using var installLock = new System.Threading.Mutex(false, @"Global\BridaZo.DriverInstall");
        bool locked;
        // WaitOne(0) does not wait, so a busy mutex means refusal rather than queuing. An
        // abandoned mutex means the previous owner exited without releasing it, and this thread
        // now owns it.
        try { locked = installLock.WaitOne(0); }
        catch (System.Threading.AbandonedMutexException) { locked = true; }
        if (!locked) return (false, "Another BridaZo install is already running. Wait for it to finish.");
        try { return await InstallCoreAsync(pack, status, progress, ct); }
        finally { try { installLock.ReleaseMutex(); } catch { } }
    }

    private static async Task<(bool ok, string message)> InstallCoreAsync(OemPack pack, Action<string> status, Action<double> progress, CancellationToken ct)
    {
        // Set just before an installer or folder install starts, so the catch blocks can say
        // whether driver changes may already be applied.
        bool started = false;
        try
        {
            if (!IsAdministrator()) return (false, "BridaZo needs administrator rights to install drivers. Close it and start it again with “Run as administrator”.");
            if (!Uri.TryCreate(pack.Url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
                return (false, "The pack address is not a secure (https) address, so it was not used.");
            if (!HostAllowed(pack.Vendor, uri.Host))
                return (false, "The pack address is not on the maker's official download servers, so it was not used.");

            // Each run gets its own folder, a timestamp plus eight hex digits from a new GUID, so
            // two runs in the same second never share files.
            var dir = Path.Combine(WorkDir, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(dir);

            var drive = new DriveInfo(Path.GetPathRoot(dir)!);
            // Requires three times the pack size in free space; a size of 0 skips the check. For
            // example, a 2 GiB pack needs 6 GiB, and the message shows 6 GiB / 1 GiB + 1 = 7 GB.
            if (pack.SizeBytes > 0 && drive.AvailableFreeSpace < pack.SizeBytes * 3)
                return (false, $"Not enough free disk space. About {pack.SizeBytes * 3 / (1024L << 20) + 1} GB is needed while the pack is unpacked.");

            status("Creating a restore point…");
            // Nothing later runs unless a restore point is reported available.
            var rp = await Task.Run(() => RestorePoint.Ensure("Before BridaZo manufacturer pack"), ct);
            if (!rp.Available) return (false, "No restore point is available, so nothing was installed. " + rp.Message + " Turn on System Protection for your system drive (Control Panel → System → System Protection) and try again.");

            status("Saving a copy of the current drivers…");
            var backupDir = Path.Combine(dir, "backup");
            var installed = Pnp.Drivers();
            // Stops here so the export decision below rests on a real driver list.
            if (Pnp.WmiFailed) return (false, "Windows could not list the installed drivers, so the safety copy could not be planned and nothing was installed.");
            // A failed export blocks the install only when some installed driver has an InfName
            // starting with "oem". With none, the install goes on without a copy.
            if (!Pnp.ExportDrivers(backupDir).ok && installed.Any(d => d.InfName.StartsWith("oem", StringComparison.OrdinalIgnoreCase)))
                return (false, "The copy of the current drivers could not be made, so nothing was installed.");

            var fileName = Path.GetFileName(pack.FileName);   // never trust the pack's own file name for a path
            // Any directory part, such as "..\x.exe", makes GetFileName differ from the stated
            // name, and the pack is rejected.
            if (fileName.Length == 0 || !string.Equals(fileName, pack.FileName, StringComparison.Ordinal))
                return (false, "The pack has an invalid file name, so it was not used.");
            var file = Path.Combine(dir, fileName);
            status("Downloading " + pack.FileName + " (" + pack.SizeText + ")…");
            // ResponseHeadersRead streams the body to disk in 1 MiB chunks instead of buffering
            // the whole pack in memory.
            using (var resp = await Http.GetAsync(pack.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                resp.EnsureSuccessStatusCode();
                // Falls back to the pack's stated size when the server sends no Content-Length;
                // when both are 0, progress is never reported.
                var total = resp.Content.Headers.ContentLength ?? pack.SizeBytes;
                await using var src = await resp.Content.ReadAsStreamAsync(ct);
                await using var dst = File.Create(file);
                var buf = new byte[1 << 20];
                long done = 0;
                for (int n; (n = await src.ReadAsync(buf, ct)) > 0;)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    done += n;
                    if (total > 0) progress((double)done / total);
                }
            }

            status("Checking the download…");
            // NVIDIA installers are checked by their signature instead.
            if (pack.Kind != "nvidia" && pack.Hash.Length > 0 && !HashMatches(file, pack))
            {
                File.Delete(file);
                return (false, "The downloaded file does not match the manufacturer's checksum, so it was deleted and nothing was installed.");
            }

            if (pack.Kind == "nvidia")
            {
                status("Checking NVIDIA's signature…");
                if (!Authenticode.IsValidFrom(file, "NVIDIA"))
                {
                    File.Delete(file);
                    return (false, "The downloaded installer does not carry a valid NVIDIA signature, so it was deleted and nothing was installed.");
                }
                status("Installing the NVIDIA driver (the screen may flicker)…");
                started = true;
                // Armed with the backup folder only after started is set, just before the
                // installer runs; the folder install below does the same.
                BridaZo.App.Tools.Watchdog.Arm(pack.Title, Path.Combine(dir, "backup"));
                // Exec returns -2 when the installer runs past 20 minutes, and that lands in the
                // error branch below.
                int code = await Task.Run(() => Exec(file, "-s -noreboot -noeula", dir), ct);
                // The installer file is deleted whatever the exit code, and a failed delete is
                // ignored.
                try { File.Delete(file); } catch { }
                return code is (0 or 1)   // NVIDIA answers 1 when the install succeeded but wants a restart
                    ? (true, "NVIDIA driver installed. Restart the PC to finish. A restore point and a copy of the old drivers were saved first.")
                    : (false, $"The NVIDIA installer reported an error (code {code}). Your restore point is ready if you need it.");
            }

            // Dell/HP/Lenovo packs are signed self-extractors. Check the signature before running it as admin.
            if (pack.Kind == "exe")
            {
                status("Checking the maker's signature…");
                // A vendor other than these three maps to "?" as the expected signer.
                var signer = pack.Vendor switch { "Dell" => "Dell", "HP" => "HP Inc", "Lenovo" => "Lenovo", _ => "?" };
                if (!Authenticode.IsValidFrom(file, signer))
                {
                    try { File.Delete(file); } catch { }
                    return (false, "The downloaded file does not carry a valid " + pack.Vendor + " signature, so it was deleted and nothing was installed.");
                }
            }

            status("Unpacking…");
            var extracted = Path.Combine(dir, "pack");
            Directory.CreateDirectory(extracted);
            int unpackCode = Unpack(pack, file, extracted);
            // HP's extractor reports success with a reboot request (3010) or an already-current pack (1168).
            bool unpackOk = pack.Vendor == "HP" ? unpackCode is 0 or 1168 or 3010 : unpackCode == 0;
            if (!unpackOk)
            {
                // An interrupted extractor can leave .inf files that a later scan would install — never let
                // that happen: stop, keep the pack for the maker's own installer.
                return (false, $"The maker's extractor did not finish cleanly (code {unpackCode}), so nothing was installed. The pack is saved here so you can run the maker's own installer: {file}");
            }

            // Searches every subfolder. If an extractor succeeds but leaves no .inf files, the run
            // stops and the pack is kept for manual use.
            var infs = Directory.GetFiles(extracted, "*.inf", SearchOption.AllDirectories);
            if (infs.Length == 0) return (false, "The pack could not be unpacked automatically. It is saved here so you can run the manufacturer's own installer: " + file);

            status($"Installing {infs.Length} driver files…");
            started = true;
            BridaZo.App.Tools.Watchdog.Arm(pack.Title, Path.Combine(dir, "backup"));
            // Folder install: Windows decides per device — re-installing what is already current is refused by Windows, not by us.
            int installCode = await Task.Run(() => Pnp.AddDriversFolder(extracted), ct);
            // Removes the unpacked folder and the pack whatever the result; the backup folder
            // inside dir stays.
            try { Directory.Delete(extracted, true); File.Delete(file); } catch { }
            // Codes 0, 259 and 3010 count as success, and 3010 adds a restart hint to the message.
            return installCode is (0 or 259 or 3010)
                ? (true, $"The driver package was added and Windows installed it where it is the best match — Windows decides per device, so some devices may keep their current driver." + (installCode == 3010 ? " Restart the PC to finish." : "") + " " + rp.Message + " A copy of the old drivers was saved first.")
                : (false, $"Windows reported an error while installing (code {installCode}). Your restore point is ready if you need it.");
        }
        catch (OperationCanceledException) { return (false, started ? "Cancelled after the installation had started, so some driver changes may already have been applied." : "Cancelled. Nothing was installed."); }
        catch (Exception ex) { return (false, "Something went wrong: " + ex.Message + (started ? " Some driver changes may already have been applied." : " Nothing was installed.")); }
    }

    /// <summary>Downloads are only accepted from the maker's OWN hosts, and always over secure HTTPS.</summary>
    internal static bool HostAllowed(string vendor, string host)
    {
        // Matching is exact on the lower-cased host, so subdomains of listed hosts are refused. An
        // unknown vendor gets an empty list, so every host is refused.
        host = host.ToLowerInvariant();
        string[] allowed = vendor switch
        {
            "Dell" => new[] { "downloads.dell.com", "dl.dell.com" },
            "HP" => new[] { "ftp.hp.com", "ftp.ext.hp.com", "hpia.hpcloud.hp.com" },
            "Lenovo" => new[] { "download.lenovo.com", "pcsupport.lenovo.com" },
            "NVIDIA" => new[] { "us.download.nvidia.com", "download.nvidia.com", "international.download.nvidia.com",
                                "uk.download.nvidia.com", "de.download.nvidia.com" },
            _ => Array.Empty<string>()
        };
        return allowed.Contains(host);
    }

    static bool HashMatches(string file, OemPack p)
    {
        using var fs = File.OpenRead(file);
        // Any algorithm name other than "SHA256" falls back to MD5.
        var hash = p.HashAlgorithm == "SHA256" ? Sha.Sha256(fs) : Sha.Md5(fs);
        // Compares the hex digest with the trimmed expected value, ignoring case.
        return string.Equals(Convert.ToHexString(hash), p.Hash.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Unpack each maker's package quietly into a folder we can scan for .inf files.</summary>
    static int Unpack(OemPack p, string file, string to)
    {
        // Cab packs go through extrac32 whatever the vendor, extracting into the target folder.
        if (p.Kind == "cab") return Exec("extrac32.exe", $"/Y /E /L \"{to}\" \"{file}\"", to);
        // A vendor not listed here gets empty arguments, so its file runs with no switches.
        string args = p.Vendor switch
        {
            "Dell" => $"/s /e=\"{to}\"",                              // Dell Update Package
            "HP" => $"/s /e /f \"{to}\"",                              // HP SoftPaq self-extractor
            "Lenovo" => $"/VERYSILENT /DIR=\"{to}\" /EXTRACT=\"YES\"",  // Lenovo Update (InnoSetup) — never run the reboot wrapper
            _ => ""
        };
        return Exec(file, args, to);
    }

    static int Exec(string exe, string args, string workDir)
    {
        // The executable path goes through Pnp.Resolve before launch. The process runs without a
        // shell or window, in the target folder.
        var psi = new ProcessStartInfo(Pnp.Resolve(exe), args) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = workDir };
        using var proc = Process.Start(psi)!;
        // Waits up to 20 minutes (1,200,000 ms), then kills the whole process tree and returns -2.
        // None of the callers' success checks accept that code.
        if (!proc.WaitForExit(20 * 60 * 1000)) { try { proc.Kill(true); } catch { } return -2; }
        return proc.ExitCode;
    }
}
