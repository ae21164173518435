using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using BridaZo.App.Oem;

namespace BridaZo.App.Tools;

/// <summary>
/// Windows driver-block-rules audit. Reads the machine's Secure Boot / Virtualisation-Based
/// Security / Memory Integrity / vulnerable-driver-blocklist state and every installed driver,
/// matching them offline against Microsoft's own published block rules and LOLDrivers.
///
/// Deliberately conservative about claims: no match is reported as "no exact match", never
/// as "safe" -- the block rules are a deny list, and whether a given App Control policy
/// actually blocks any file is determined by that policy, not by this.
/// </summary>
public static class SecurityAudit
{
    /// <summary>
    /// Anything that is not a boxed bool, including null from a failed read, becomes Unknown.
    /// </summary>
    static Tri ToTri(object? o) => o is bool b ? (b ? Tri.Yes : Tri.No) : Tri.Unknown;

    static object? Reg(string key, string name)
    {
        try { using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key); return k?.GetValue(name); }
        catch { return null; }
    }

    public static SystemSecurity ReadSystem()
    {
        var s = new SystemSecurity { Windows = Environment.OSVersion.VersionString };
        if (Reg(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled") is int sb)
            s.SecureBoot = sb == 1 ? Tri.Yes : Tri.No;
        else s.SecureBootNote = "Windows does not report it (legacy BIOS mode, or Secure Boot is not supported on this PC).";
        try
        {
            using var s1 = new ManagementObjectSearcher(new ManagementScope(@"\\.\root\CIMV2\Security\MicrosoftTpm"),
                                                       new ObjectQuery("SELECT IsEnabled_InitialValue,SpecVersion FROM Win32_Tpm"));
            foreach (ManagementObject t in s1.Get())
            {
                // Only the first TPM instance is read. A missing or non-bool IsEnabled value is
                // reported as No, not Unknown, and if there is no TPM instance at all Tpm keeps
                // its default.
                s.Tpm = ((t["IsEnabled_InitialValue"] is bool b0 && b0) ? Tri.Yes : Tri.No);
                // SpecVersion is a comma list whose first item is taken as the version, for
                // example "2.0, 0, 1.59" gives "2.0".
                s.TpmVersion = ((t["SpecVersion"] as string) ?? "").Split(',')[0].Trim();
                break;
            }
        }
        catch { }
        try
        {
            using var s2 = new ManagementObjectSearcher(new ManagementScope(@"\\.\root\Microsoft\Windows\DeviceGuard"),
                                                       new ObjectQuery("SELECT VirtualizationBasedSecurityStatus,SecurityServicesRunning FROM Win32_DeviceGuard"));
            foreach (ManagementObject dg in s2.Get())
            {
                // Only status 2 counts as Yes; any other value or a missing property gives No.
                s.Vbs = ((dg["VirtualizationBasedSecurityStatus"] is uint vbs && vbs == 2) ? Tri.Yes : Tri.No);
                var svc = dg["SecurityServicesRunning"] as uint[];
                // 2 = Hypervisor-enforced Code Integrity = Memory Integrity
                s.MemoryIntegrity = svc == null ? Tri.Unknown : (svc.Contains(2u) ? Tri.Yes : Tri.No);
                break;
            }
        }
        catch { }
        // The registry value is a fallback only when WMI gave no service list, so a running-state
        // answer from WMI always takes precedence over the configured setting.
        if (s.MemoryIntegrity == Tri.Unknown
            && Reg(@"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", "Enabled") is int hvci)
            s.MemoryIntegrity = hvci == 1 ? Tri.Yes : Tri.No;
        if (Reg(@"SYSTEM\CurrentControlSet\Control\CI\Config", "VulnerableDriverBlocklistEnable") is int bl)
            s.BlocklistPreference = bl == 1 ? Tri.Yes : Tri.No;
        else s.BlocklistNote = "Not explicitly configured on this PC.";
        return s;
    }

    internal static string? NormalisePath(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var p = raw.Trim().Trim('"');
        // WMI sometimes tacks arguments onto the driver path (`\??\C:\...\x.sys --service ...`).
        // Cut at the extension rather than at the first space because Windows paths really do
        // contain spaces ("Program Files", "BattlEye Innovations" and so on). Only a ".sys" that
        // ends the path or is followed by a space counts, so a folder such as "Vendor.System" is kept.
        var sys = (p + " ").IndexOf(".sys ", StringComparison.OrdinalIgnoreCase);
        // Requires the extension after position 0, so a path that starts with ".sys" is left
        // whole.
        if (sys > 0) p = p[..(sys + 4)];
        // Resolve the path the way the kernel does: every device driver *service* path is stored
        // as `\??\C:\Windows\System32\drivers\x.sys` or `\SystemRoot\System32\drivers\x.sys`.
        var root = Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows";
        if (p.StartsWith(@"\??\")) p = p[4..];
        else if (p.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase)) p = Path.Combine(root, p[12..]);
        else if (p.StartsWith(@"system32\", StringComparison.OrdinalIgnoreCase)) p = Path.Combine(root, p);
        // A bare or relative name such as "x.sys" is assumed to live in System32\drivers, and any
        // directory parts it had are discarded.
        if (!Path.IsPathRooted(p)) p = Path.Combine(root, "System32", "drivers", Path.GetFileName(p));
        // A 32-bit process on 64-bit Windows sees \System32 as \SysWOW64 unless told otherwise;
        // chasing that leads either to a missing file or to a foreign architecture.
        if (!Environment.Is64BitProcess && Environment.Is64BitOperatingSystem
            && p.StartsWith(Path.Combine(root, "System32"), StringComparison.OrdinalIgnoreCase))
        {
            // The +1 skips the separator after System32, so "C:\Windows\System32\drivers\x.sys"
            // becomes "C:\Windows\Sysnative\drivers\x.sys".
            var sysnative = Path.Combine(root, "Sysnative", p[(Path.Combine(root, "System32").Length + 1)..]);
            if (File.Exists(sysnative)) return sysnative;
        }
        // Paths whose file does not exist return null, which the caller counts as skipped.
        return File.Exists(p) ? p : null;
    }

    public static SecurityReport Run(Action<string>? status = null, bool loadedOnly = false)
    {
        var r = new SecurityReport { Generated = DateTime.UtcNow.ToString("o"), Tool = "BridaZo " + (System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "") };
        try { r.Model = MachineInfo.Detect().Model; } catch { }

        status?.Invoke("Reading Secure Boot, TPM and Memory Integrity…");
        r.System = ReadSystem();

        var data = BlocklistData.Current;
        r.Sources = data.Sources;
        // Dedupes by path, since Win32_SystemDriver can list the same image under more than one
        // service.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var rows = new List<(string Name, string Path, string State)>();
        try
        {
            using var s = new ManagementObjectSearcher("SELECT Name,PathName,State FROM Win32_SystemDriver");
            foreach (ManagementObject mo in s.Get())
            {
                var state = mo["State"] as string ?? "";
                // State is compared exactly to "Running"; any other value, including empty, is
                // excluded in loaded-only mode.
                if (loadedOnly && state != "Running") continue;
                var path = NormalisePath(mo["PathName"] as string);
                if (path == null) { r.Skipped++; continue; }
                // Normalised paths are compared ignoring case, so "\??\C:\..." and
                // "\SystemRoot\..." forms of one file count once.
                if (!seen.Add(path)) continue;
                rows.Add(((mo["Name"] as string) ?? Path.GetFileNameWithoutExtension(path), path, state));
            }
        }
        catch { r.Skipped++; }
        int i = 0;
        // Sorting by path gives a stable report order regardless of WMI enumeration order.
        foreach (var (name, path, state) in rows.OrderBy(row => row.Path, StringComparer.OrdinalIgnoreCase))
        {
            // Progress fires on every 25th driver only, so a list of fewer than 25 reports no
            // count.
            if ((++i % 25) == 0) status?.Invoke($"Checking drivers… {i}/{rows.Count}");
            try { r.Drivers.Add(Inspect(data, name, path, state)); }
            catch { r.Skipped++; }
        }
        return r;
    }

    /// <summary>One driver: hash it, read its version block, and match every way we know how.</summary>
    public static DriverFinding Inspect(BlocklistData data, string name, string path, string state)
    {
        string? sha = null;
        // Sharing write and delete lets a file open elsewhere, such as a loaded image, still be
        // read. On failure sha stays null and the SHA-256 checks are skipped.
        try { using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete); sha = Convert.ToHexString(Sha.Sha256(fs)).ToLowerInvariant(); }
        catch { }
        var auth = AuthentiHash.Sha256(path);

        var version = ""; var company = "";
        try
        {
            var vi = FileVersionInfo.GetVersionInfo(path);
            version = vi.FileVersion ?? "";
            company = vi.CompanyName ?? "";
            var m = Regex.Match(version, @"^\d+(\.\d+){1,3}");   // keep only a clean a.b.c.d
            // Trailing text like "10.0.1 (WinBuild...)" is cut to "10.0.1" so Version.TryParse can
            // match ranges; a version with no leading digits is kept unchanged and therefore never
            // matches a range.
            version = m.Success ? m.Value : version;
        }
        catch { }

        var (sigLevel, signer) = SignatureCheck.Check(path);

        string level, detail;
        if (data.Count == 0) { level = "NotChecked"; detail = "The bundled lists could not be loaded."; }
        else (level, detail) = data.Match(sha, auth, Path.GetFileName(path), version);
        // Unsigned replaces only NoMatch, so a listed driver keeps its list verdict even when
        // unsigned.
        if (level == "NoMatch" && sigLevel == "Unsigned") { level = "Unsigned"; detail = "No valid signature was found for this file."; }

        return new DriverFinding(name, path, version, company, state, sha ?? "", auth ?? "", sigLevel, signer, level, detail, Arch.PeMachine(path));
    }
}
