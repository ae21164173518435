using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace BridaZo.App.Tools;

// Architecture facts that Environment cannot report: whether Windows is
// ARM64 when the app is x64, and what a specific file or INF is built for.

public static class Arch
{
    [DllImport("kernel32.dll")]
    private static extern bool IsWow64Process2(IntPtr process, out ushort processMachine, out ushort nativeMachine);

    public static string FromMachine(ushort m) => m switch     // IMAGE_FILE_MACHINE_*
    {
        0xAA64 => "arm64",
        0x8664 => "x64",
        0x014C => "x86",
        0x01C4 => "arm",
        _ => "unknown",
    };

    // The real OS architecture, also when the process runs emulated.
    public static string Os
    {
        get
        {
            // IsWow64Process2 is missing on older Windows, and the call then throws; the fallbacks
            // handle that.
            try
            {
                // Reports the native machine, also under emulation.
                if (IsWow64Process2(System.Diagnostics.Process.GetCurrentProcess().Handle, out _, out ushort native) && native != 0)
                    return FromMachine(native);
            }
            catch { }
            try
            {
                return RuntimeInformation.OSArchitecture switch
                {
                    System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
                    System.Runtime.InteropServices.Architecture.X64 => "x64",
                    System.Runtime.InteropServices.Architecture.X86 => "x86",
                    _ => "unknown",
                };
            }
            catch { }
            // This reports x64 even on an ARM64 OS, so it is only the last resort.
            return Environment.Is64BitOperatingSystem ? "x64" : "x86";
        }
    }

    // What the running process is actually built for.
    public static string Process
    {
        get
        {
            try { return RuntimeInformation.ProcessArchitecture switch
            {
                System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
                System.Runtime.InteropServices.Architecture.X64 => "x64",
                System.Runtime.InteropServices.Architecture.X86 => "x86",
                _ => "unknown",
            }; }
            catch { }
            return Environment.Is64BitProcess ? "x64" : "x86";
        }
    }

    public static bool IsArm64Os => Os == "arm64";

    // The machine type a file is built for, read from its PE header.
    public static string PeMachine(string path)
    {
        try
        {
            // Sharing read, write and delete lets a file that another process holds open still be
            // read.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // The DOS and PE headers of ordinary images sit near the start; if e_lfanew points
            // past these 1024 bytes, the result is "unknown".
            var head = new byte[1024];
            int n = fs.Read(head, 0, head.Length);
            return PeMachine(head.AsSpan(0, n).ToArray());
        }
        catch { return "unknown"; }
    }

    public static string PeMachine(byte[] b)
    {
        // Under 64 bytes there is no full DOS header, so the e_lfanew field at 0x3C cannot be
        // read.
        if (b.Length < 64 || b[0] != 'M' || b[1] != 'Z') return "unknown";
        int e = BitConverter.ToInt32(b, 0x3C);
        // The machine field sits 4 bytes after the "PE" signature, so e + 6 bytes must be present.
        if (e < 0 || e + 6 > b.Length || b[e] != 'P' || b[e + 1] != 'E') return "unknown";
        return FromMachine(BitConverter.ToUInt16(b, e + 4));
    }

    // Does an INF apply to this architecture? Yes / No / Unknown.
    // Read from the target-OS decorations in the [Manufacturer] section.
    public static Tri InfApplicable(string infText, string osArch)
    {
        // These are the INF target-OS decorations; any other architecture gives Unknown, never No.
        var want = osArch switch { "arm64" => "ntarm64", "x64" => "ntamd64", "x86" => "ntx86", _ => "" };
        if (want.Length == 0) return Tri.Unknown;

        // Strip comments from each line and, inside the [Manufacturer] section,
        // collect the decorations listed after each models section name.
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool inManu = false;
        foreach (var raw in infText.Split('\n'))
        {
            // Text after ';' is a comment; a quoted value that holds ';' gets cut too.
            var line = raw.Split(';')[0].Trim();
            if (line.StartsWith("["))
            {
                // Any other section header ends the [Manufacturer] section.
                inManu = line.StartsWith("[Manufacturer]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!inManu || line.Length == 0) continue;
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            // The first comma field is the models section name; only the fields after it are
            // decorations.
            foreach (var part in line[(eq + 1)..].Split(',').Skip(1))
            {
                // Only the architecture part is kept, so "NTamd64.10.0" counts as ntamd64.
                var m = Regex.Match(part.Trim(), @"^(NT(?:amd64|arm64|arm|x86|ia64))(?:\.|$)", RegexOptions.IgnoreCase);
                if (m.Success) found.Add(m.Groups[1].Value.ToLowerInvariant());
            }
        }

        // An INF with no decorations names no architecture, so no answer can be given.
        if (found.Count == 0) return Tri.Unknown;
        if (!found.Contains(want)) return Tri.No;
        return Tri.Yes;
    }

    public static Tri InfApplicableFile(string inf, string osArch)
    {
        try { return InfApplicable(File.ReadAllText(inf), osArch); } catch { return Tri.Unknown; }
    }
}
