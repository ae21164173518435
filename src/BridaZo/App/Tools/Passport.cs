using System.Text.Json;

namespace BridaZo.App.Tools;

public sealed class PassportDriver
{
    public string Device { get; set; } = "";
    public string Class { get; set; } = "";
    public string Provider { get; set; } = "";
    public string Version { get; set; } = "";
    public string Date { get; set; } = "";
    public string Inf { get; set; } = "";
    public string HardwareId { get; set; } = "";
    public string Package { get; set; } = "";
    public string InstanceId { get; set; } = "";
}

public sealed class PassportArchitecture
{
    /// <summary>The architecture of the Windows the passport was made on.</summary>
    public string Os { get; set; } = "";
    /// <summary>The architecture of the process that made the passport.</summary>
    public string Process { get; set; } = "";
}

public sealed class PassportFile
{
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
}

public sealed class PassportManifest
{
    public int Format { get; set; } = 1;
    public string Created { get; set; } = "";
    public string Machine { get; set; } = "";
    public string Model { get; set; } = "";
    public string Windows { get; set; } = "";
    public bool Is64Bit { get; set; }
    /// <summary>What the drivers are built for. Missing on passports made before the guard existed.</summary>
    public PassportArchitecture? Architecture { get; set; }
    public List<PassportDriver> Drivers { get; set; } = [];
    public List<PassportFile> Files { get; set; } = [];
    public List<string> Problems { get; set; } = [];
    public int SkippedPackages { get; set; }
}

/// <summary>
/// The Driver Passport: the third-party drivers a PC has, the files that install them, and a manifest saying what is
/// in there, where it came from, and that nothing in it has been changed since.
/// </summary>
public static class Passport
{
    /// <summary>
    /// The folder is under CommonApplicationData, so it is the same for every user account on the
    /// PC.
    /// </summary>
    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BridaZo", "passports");

    /// <summary>Build a passport in <paramref name="folder"/>: an export of every third-party driver store package
    /// (Microsoft's own sit in Windows and are not copied) plus a SHA-256 for every file in the tree.</summary>
    public static (bool Ok, string Message, PassportManifest? Manifest) Create(string folder, Action<string> status)
    {
        try
        {
            Directory.CreateDirectory(folder);
            var dir = Path.Combine(folder, "drivers");
            Directory.CreateDirectory(dir);

            status("Reading this PC's hardware and drivers…");
            var devices = Pnp.Devices();
            var drivers = Pnp.Drivers();
            // An empty driver list is treated as WMI not answering, so no passport with nothing in
            // it is ever written.
            if (Pnp.WmiFailed || drivers.Count == 0)
                return (false, "Windows could not list the installed drivers (WMI is not answering), so no Passport was made. Restart the PC and try again.", null);

            var m = new PassportManifest
            {
                Created = DateTime.UtcNow.ToString("o"), Machine = "",
                Windows = Environment.OSVersion.VersionString, Is64Bit = Environment.Is64BitOperatingSystem,
                Architecture = new PassportArchitecture { Os = Arch.Os, Process = Arch.Process },
                Model = Oem.MachineInfo.Detect().Model,
            };

            // ToDictionary throws on a repeated InstanceId, with case ignored. The outer catch
            // then turns this into "Passport failed".
            var byInstance = devices.ToDictionary(d => d.InstanceId, d => d, StringComparer.OrdinalIgnoreCase);
            // Windows publishes third-party INFs as oem#.inf, so this keeps only those.
            foreach (var d in drivers.Where(x => x.InfName.StartsWith("oem", StringComparison.OrdinalIgnoreCase)))
            {
                // A driver whose device is not listed is still recorded, with an empty HardwareId.
                byInstance.TryGetValue(d.InstanceId, out var dev);
                m.Drivers.Add(new PassportDriver
                {
                    Device = d.DeviceName, Class = d.Class, Provider = d.Provider, Version = d.Version, Date = d.Date,
                    Inf = d.InfName, HardwareId = dev?.HardwareId ?? "", InstanceId = d.InstanceId,
                    Package = Pnp.DriverStoreFolderOf(d.InfName) ?? "",
                });
            }
            m.Problems = devices.Where(d => d.ProblemCode != 0).Select(d => $"{d.Name} (code {d.ProblemCode})").ToList();

            status("Saving a copy of the third-party drivers with Windows…");
            var (ok, mode, skipped) = Pnp.ExportDrivers(dir);
            m.SkippedPackages = skipped;
            // A failed export only stops the passport when there were third-party drivers to
            // export. With none, the passport is written with no files.
            if (!ok && m.Drivers.Count > 0) return (false, "Windows could not export the drivers. Run BridaZo as administrator and try again.", null);

            status("Checking every file…");
            // Only the drivers folder is hashed. Paths are stored relative to the passport folder,
            // which is how Verify and Restore resolve them.
            foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                using (var s = File.OpenRead(f))
                    m.Files.Add(new PassportFile { Path = Path.GetRelativePath(folder, f), Sha256 = Convert.ToHexString(Sha.Sha256(s)) });

            // The manifest is written last, so a run that fails earlier leaves no passport.json
            // and Load returns null.
            File.WriteAllText(Path.Combine(folder, "passport.json"), JsonSerializer.Serialize(m, new JsonSerializerOptions { WriteIndented = true }));
            return (true, $"Passport saved: {m.Drivers.Count} third-party drivers, {m.Files.Count} files." + (mode == "store"
                ? " (Windows 7 mode: drivers were copied straight from the driver store" + (m.SkippedPackages > 0 ? $"; {m.SkippedPackages} package(s) could not be copied" : "") + " — check that the folder lists the drivers you expect.)" : ""), m);
        }
        catch (Exception e) { return (false, "Passport failed: " + e.Message, null); }
    }

    public static PassportManifest? Load(string folder)
    {
        // A missing file, unreadable JSON or a JSON null all give null, which Restore reports as
        // "no passport".
        try { return JsonSerializer.Deserialize<PassportManifest>(File.ReadAllText(Path.Combine(folder, "passport.json"))); }
        catch { return null; }
    }

    /// <summary>Every listed file must be present and unchanged, and the drivers folder must not contain a file the
    /// manifest does not know about.</summary>
    public static (bool Ok, string Message) Verify(string folder, PassportManifest m)
    {
        var root = Path.GetFullPath(folder);
        // Every manifest path, once resolved, must stay inside the Passport folder.
        var listed = m.Files.Select(f => Path.GetFullPath(Path.Combine(root, f.Path))).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var p in listed)
            if (!p.StartsWith(Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return (false, "The manifest points outside the Passport folder.");
        var drivers = Path.Combine(root, "drivers");
        // Unlisted files are looked for only under drivers, so passport.json and anything else
        // beside it are not checked. This check runs before any hashing.
        var extra = (Directory.Exists(drivers) ? Directory.GetFiles(drivers, "*", SearchOption.AllDirectories).Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase)
                                               : new HashSet<string>()).Except(listed, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
        if (extra != null) return (false, "A file was added that the Passport does not list: " + Path.GetRelativePath(root, extra));
        foreach (var f in m.Files)
        {
            var p = Path.Combine(root, f.Path);
            if (!File.Exists(p)) return (false, "A file is missing: " + f.Path);
            using var s = File.OpenRead(p);
            // Hex is compared ignoring case, so hand-edited lowercase hashes still match
            // ToHexString's uppercase.
            if (!string.Equals(Convert.ToHexString(Sha.Sha256(s)), f.Sha256, StringComparison.OrdinalIgnoreCase))
                return (false, "A file was changed or damaged: " + f.Path);
        }
        return (true, "All files match.");
    }

    /// <summary>The order drivers go back in: network first, then storage and system, then USB and input devices,
    /// everything else after.</summary>
    private static int Rank(string cls) => cls.ToUpperInvariant() switch
    {
        "NET" => 0,
        "SCSIADAPTER" or "HDC" or "SYSTEM" => 1,
        "USB" or "HIDCLASS" => 2,
        _ => 3,
    };

    /// <summary>
    /// Restores a Passport's drivers. The passport must come from the same kind of Windows and its files must match
    /// its manifest; a driver whose own files say it is built for another architecture is refused without Windows
    /// being asked.
    /// </summary>
    public static (bool Ok, string Message) Restore(string folder, Action<string> status)
    {
        // Refuses, before installing anything, to continue when the passport claims another Windows architecture or
        // its files do not match its own manifest.
        var manifest = Load(folder);
        if (manifest is null) return (false, "This folder has no BridaZo passport.");
        // This check works even on passports that have no Architecture record.
        if (manifest.Is64Bit != Environment.Is64BitOperatingSystem)
            return (false, "This passport is from a " + (manifest.Is64Bit ? "64" : "32") + "-bit Windows; drivers for the other kind cannot be used here.");
        // A passport made before this check existed has no record of its architecture; the per-file guard below
        // covers those drivers instead.
        var osArch = Arch.Os;
        // The architecture check is skipped when the passport records no OS architecture or when
        // this PC's reads "unknown".
        if (manifest.Architecture?.Os is { Length: > 0 } wantArch && osArch != "unknown" && !wantArch.Equals(osArch, StringComparison.OrdinalIgnoreCase))
            return (false, $"This passport is from {wantArch} Windows and this PC runs {osArch}: its drivers cannot be used here. Nothing was installed.");
        // Every file is verified before any driver is installed, so a failed check leaves the PC
        // unchanged.
        var (intact, why) = Verify(folder, manifest);
        if (!intact) return (false, why + " Nothing was installed.");
        var root = Path.GetFullPath(folder);
        // The .inf of every driver package in the passport.
        var infs = manifest.Files.Select(f => Path.GetFullPath(Path.Combine(root, f.Path))).Where(p => p.EndsWith(".inf", StringComparison.OrdinalIgnoreCase)).ToList();
        // A driver whose files already say they are for another Windows is refused here, before Windows is asked.
        var blocked = infs.Where(i => Arch.InfApplicableFile(i, osArch) == Tri.No).ToList();
        // Except also drops repeated paths, so each INF is tried once.
        infs = infs.Except(blocked).ToList();
        // The INF's folder name is matched against the recorded Package. No match gives an empty
        // class, which ranks last.
        string ClassOf(string inf) { var pkg = Path.GetFileName(Path.GetDirectoryName(inf) ?? "") ?? ""; return manifest.Drivers.FirstOrDefault(d => d.Package.Length > 0 && string.Equals(d.Package, pkg, StringComparison.OrdinalIgnoreCase))?.Class ?? ""; }
        int added = 0, kept = 0, failed = 0; var failures = new List<string>();
        // OrderBy is stable, so INFs of the same rank keep their manifest order.
        foreach (var inf in infs.OrderBy(i => Rank(ClassOf(i))))
        {
            // The count uses the INFs left after blocking, so refused drivers are not numbered.
            status($"Restoring {Path.GetFileName(Path.GetDirectoryName(inf))} ({added + kept + failed + 1}/{infs.Count})…");
            var code = Pnp.AddDriver(inf);
            if (code is 0 or 3010) added++;                                                 // 3010: installed, reboot
            else if (code is 259) kept++;                                                   // no matching device, or Windows already has a better driver
            else { failed++; failures.Add($"{Path.GetFileName(Path.GetDirectoryName(inf))} (code {code})"); }
        }
        var msg = $"Installed {added} driver package(s); {kept} not needed (no matching device, or Windows already has a better driver)"
            + (failed > 0 ? $"; {failed} FAILED: {string.Join(", ", failures.Take(3))}" : "")
            + (blocked.Count > 0 ? $"; {blocked.Count} refused before installing because the driver is built for another kind of Windows than {osArch}" : "")
            + ".";
        // Only failed installs make the result not Ok; refused and not-needed drivers appear in
        // the message only.
        return (failed == 0, msg);
    }
}
