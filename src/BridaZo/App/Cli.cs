/*
 * Runs BridaZo without the window. Run attaches to the caller's console, wraps standard output and
 * error, takes the command from the first argument and strips the shared --json, --csv and
 * --loaded-only options before dispatching. Each case calls a reader elsewhere in the app, checks
 * whether it got anything usable, and passes the text to Emit, which writes to standard output or
 * to the named file. Exit codes follow the usage text: ArgumentException from option parsing
 * becomes 2, any other exception is logged and becomes 1. IsCommand decides beforehand whether the
 * arguments belong here at all.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using BridaZo.App;
using BridaZo.App.Oem;
using BridaZo.App.Tools;

namespace BridaZo.App;

/// <summary>
/// Command line mode, so BridaZo can be driven by scripts and scheduled tasks instead of only
/// from the window. `bridazo passport` creates a Driver Passport and needs administrator rights.
/// </summary>
internal static class Cli
{
    /// <summary>
    /// Printed as-is by help; the raw string literal's indentation is trimmed to the closing
    /// quotes, so the columns here are the columns the user sees.
    /// </summary>
    private const string Usage = """
        BridaZo command line  (read-only; no network; nothing is sent anywhere)

          BridaZo.exe scan            [--json FILE]               PC, devices, drivers and problems as JSON
          BridaZo.exe devices         [--csv FILE]                devices and their drivers as CSV
          BridaZo.exe security-audit  [--json FILE] [--csv FILE] [--loaded-only]
                                                                     Secure Boot, TPM, Memory Integrity, and every kernel driver checked against
                                                                     Microsoft's driver block rules and LOLDrivers (exact hashes only)
          BridaZo.exe connectivity    [--json FILE]               Wi-Fi, Bluetooth and USB4/Thunderbolt adapters and what they report
          BridaZo.exe update-policy   [--json FILE] [--no-search] [--timeout SECONDS]  which update source this PC uses, the policies that affect drivers, and what that source
                                                                     returns for drivers (read-only; --no-search skips asking the update service)
          BridaZo.exe safeguard-hold  [--json FILE]               feature-update safeguard holds Windows has recorded (read-only, never removes or bypasses one)
          BridaZo.exe rollback-inspector [--json FILE]            for each third-party driver: the way back BridaZo can verify (Passport version, restore point, protected-update copy); read-only
          BridaZo.exe explain         [--json FILE]               plain-language explanation of each device problem, built only from facts read on this PC (no model, no network)
          BridaZo.exe firmware        [--json FILE]               BIOS / UEFI version, date, mode, Secure Boot and firmware resources (advisor only)
          BridaZo.exe old-drivers     [--json FILE]               old driver versions a newer copy replaced and no device uses (read-only)
          BridaZo.exe schedule on|off|status                      turn the opt-in weekly check (Windows Task Scheduler) on or off
          BridaZo.exe scheduled-scan                              what the weekly task runs: compares with the previous check, speaks up only about new things
          BridaZo.exe install-cli                                 writes BridaZo.com next to this program: a console launcher that waits, shares the console and returns the exit code
          BridaZo.exe passport [FOLDER]                           create a Driver Passport (needs administrator rights)
          BridaZo.exe passport-diff A B [--json FILE] [--csv FILE]
                                                                     what changed between two Passports; A and B are a Passport folder,
                                                                     a passport.json, or the word 'live' for this PC now
          BridaZo.exe version | help

        Without --json/--csv the result is written to standard output. Exit codes: 0 done, 1 could not do it, 2 wrong arguments.
        BridaZo is a Windows program: from cmd or PowerShell it returns before it finishes. Run `BridaZo.exe install-cli` once to get
        BridaZo.com, a small console launcher that waits and returns the exit code. Without it:
          start /wait "" BridaZo.exe security-audit --json audit.json         (cmd)
          Start-Process -Wait -PassThru BridaZo.exe -ArgumentList 'security-audit','--json','audit.json'   (PowerShell)

        """;
    /// <summary>
    /// Compared against the lowercased first argument; update-search-worker is accepted here but
    /// left out of Usage because it is only the child process that UpdatePolicy starts.
    /// </summary>
    private static readonly string[] Commands =
    [
        "scan", "devices", "security-audit", "connectivity", "install-cli",
        "update-policy", "update-search-worker", "safeguard-hold", "rollback-inspector", "explain",
        "firmware", "old-drivers", "scheduled-scan", "schedule",
        "passport", "passport-diff", "version", "help",
    ];

    /// <summary>True when the first argument is a command rather than an argument to the window.</summary>
    public static bool IsCommand(string[] args) =>
        args.Length > 0 && (Commands.Contains(args[0].ToLowerInvariant()) ||
                            args[0] is "--help" or "-h" or "/?" or "--version");

    /// <summary>
    /// SetLastError is off because the result is ignored: a failed attach just leaves the writers
    /// to fall back as OpenConsole allows.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = false)]
    private static extern bool AttachConsole(int processId);

    /// <summary>WinExe has no console. Attaches to the caller's so redirection to a file or a pipe works from cmd and PowerShell.</summary>
    internal static void AttachCallerConsole()
    {
        // Passing -1 (all bits set) is the Win32 convention for attaching to the parent process's
        // console; if the parent has none, the call fails quietly and output goes wherever the
        // standard handles already point.
        if (OperatingSystem.IsWindows()) AttachConsole(unchecked((int)0xFFFFFFFF));
    }

    /// <summary>
    /// Expects args to be non-empty, which callers check through IsCommand first; returns the
    /// process exit code rather than exiting itself.
    /// </summary>
    public static int Run(string[] args)
    {
        // Must come before the standard streams are opened, or the writers would be bound to the
        // handles a WinExe starts with instead of the caller's console.
        AttachCallerConsole();
        var stdout = OpenConsole(Console.OpenStandardOutput());
        var stderr = OpenConsole(Console.OpenStandardError());
        try
        {
            // Works on a copy so Opt and Flag can remove what they consume; whatever is left
            // afterwards is the positional arguments, such as the two Passport sources or the
            // schedule action.
            var rest = args.ToList();
            string command = rest[0].ToLowerInvariant();
            rest.RemoveAt(0);
            string? json = null;
            string? csv = null;
            bool loadedOnly = false;
            // version and help take no options, so anything after them is ignored instead of being
            // parsed as --json or --csv.
            if (command is not ("version" or "--version" or "help" or "--help" or "-h" or "/?"))
            {
                // Order matters only in that each option and its value are removed as a pair; for
                // "passport-diff A B --json out.json" rest ends up as [A, B] and json as out.json.
                json = Opt(rest, "--json");
                csv = Opt(rest, "--csv");
                loadedOnly = Flag(rest, "--loaded-only");
            }
            // Tells Export whether the JSON is headed for a file, chosen once from the --json
            // option for every case that uses it.
            string Js(object o) => Export.Json(o, forFile: json is not null);
            switch (command)
            {
                case "version" or "--version":
                    // Three parts, major.minor.build; "0" only if the assembly carries no version
                    // at all.
                    stdout.WriteLine(typeof(Cli).Assembly.GetName().Version?.ToString(3) ?? "0");
                    return 0;
                case "help" or "--help" or "-h" or "/?":
                    stdout.Write(Usage);
                    return 0;
                case "scan":
                    {
                        var devices = Pnp.Devices();
                        var drivers = Pnp.Drivers();
                        // An empty list alone could be a PC with no reported devices; only
                        // together with the WMI failure flag is it treated as a failed query and
                        // exit code 1.
                        if (Pnp.WmiFailed && devices.Count == 0)
                        {
                            stderr.WriteLine("Windows did not answer the device query (WMI). Restart the PC and try again.");
                            return 1;
                        }
                        var machine = MachineInfo.Detect();
                        // Several driver records can share an instance ID; grouping
                        // case-insensitively and keeping the first gives exactly one driver per
                        // device, so the lookup below cannot hit duplicate keys.
                        var byId = drivers.GroupBy(d => d.InstanceId, StringComparer.OrdinalIgnoreCase)
                                          .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                        // Anonymous types serialize with these property names, so the names and
                        // the schema tag are the JSON format; renaming one changes the output that
                        // scripts read.
                        var doc = new
                        {
                            schema = "bridazo.scan/1",
                            scannedUtc = DateTime.UtcNow.ToString("o"),
                            app = "BridaZo " + typeof(Cli).Assembly.GetName().Version?.ToString(3),
                            machine = new
                            {
                                manufacturer = machine.Manufacturer,
                                model = machine.Model,
                                os = machine.OsLabel,
                                osBuild = Environment.OSVersion.Version.Build,
                                is64Bit = machine.Is64Bit,
                                supportedOs = Arch.Os,
                                process = Arch.Process,
                            },
                            summary = new { devices = devices.Count, drivers = drivers.Count,
                                            unsigned = drivers.Count(d => !d.Signed),
                                            problems = devices.Count(d => d.ProblemCode != 0) },
                            problems = from d in devices where d.ProblemCode != 0
                                       select new { device = d.Name, problemCode = d.ProblemCode,
                                                    meaning = Pnp.Explain(d.ProblemCode).Text, instanceId = d.InstanceId },
                            devices = from d in devices orderby d.Class, d.Name
                                      select new
                                      {
                                          // @class is needed because class is a C# keyword; it
                                          // still serializes as "class". A device with no matching
                                          // driver record gets driver null rather than being
                                          // dropped.
                                          name = d.Name, @class = d.Class, manufacturer = d.Manufacturer,
                                          instanceId = d.InstanceId, hardwareId = d.HardwareId,
                                          problemCode = d.ProblemCode, status = d.Status,
                                          driver = byId.TryGetValue(d.InstanceId, out var dr) ? new
                                          {
                                              provider = dr.Provider, version = dr.Version, date = dr.Date,
                                              infName = dr.InfName, signed = dr.Signed,
                                          } : null,
                                      },
                        };
                        return Emit(Js(doc), json, stdout);
                    }
                case "devices":
                    {
                        var devices = Pnp.Devices();
                        var drivers = Pnp.Drivers();
                        if (Pnp.WmiFailed && devices.Count == 0)
                        {
                            stderr.WriteLine("Windows did not answer the device query (WMI). Restart the PC and try again.");
                            return 1;
                        }
                        // CSV only; --json is parsed but not used by this command.
                        return Emit(Export.DevicesCsv(devices, drivers), csv, stdout);
                    }
                case "security-audit":
                    {
                        var report = SecurityAudit.Run(loadedOnly: loadedOnly);
                        // No kernel drivers at all means the driver listing failed, so the audit
                        // is reported as not done instead of as a clean result.
                        if (report.Drivers.Count == 0)
                        {
                            stderr.WriteLine("Windows did not list any kernel drivers, so nothing could be checked.");
                            return 1;
                        }
                        // With only --csv the run ends after the CSV; with both, the JSON is
                        // written too; with neither, the JSON goes to standard output.
                        if (csv is not null)
                        {
                            Export.WriteFile(csv, Export.SecurityCsv(report));
                            stdout.WriteLine("Wrote " + Path.GetFullPath(csv));
                            if (json is null) return 0;
                        }
                        return Emit(Js(report), json, stdout);
                    }
                case "connectivity":
                    {
                        var items = Connectivity.Run();
                        if (items.Count == 0) { stderr.WriteLine("Windows did not answer the device query (WMI)."); return 1; }
                        var doc = new
                        {
                            schema = "bridazo.connectivity/1",
                            scannedUtc = DateTime.UtcNow.ToString("o"),
                            items,
                        };
                        return Emit(Js(doc), json, stdout);
                    }
                case "update-policy":
                    {
                        // Parsed inside the case because only this command knows these options;
                        // --json and --csv were already removed, so they cannot be mistaken for
                        // the timeout value.
                        bool noSearch = Flag(rest, "--no-search");
                        string? timeoutText = Opt(rest, "--timeout");
                        // Defaults to 120 seconds; a number is clamped to 1..900, so --timeout
                        // 5000 gives 900 and --timeout 0 gives 1, while a non-number such as abc
                        // falls back to 120.
                        int timeout = timeoutText is not null && int.TryParse(timeoutText, out int t) ? Math.Clamp(t, 1, 900) : 120;
                        var report = UpdatePolicy.Read();
                        if (!noSearch) UpdatePolicy.Search(report, timeoutSeconds: timeout);
                        return Emit(Js(report), json, stdout);
                    }
                case "update-search-worker":
                    {
                        // Internal: not a documented command.
                        var report = new UpdatePolicyReport();
                        // Writes the JSON to standard output and never to a file, because the
                        // parent process reads this worker's output.
                        UpdatePolicy.SearchInProcess(report);
                        stdout.Write(Export.Json(report, forFile: false));
                        return 0;
                    }
                case "install-cli":
                    {
                        // Null when the runtime cannot tell which file is running; the launcher is
                        // placed next to that file, so nothing can be written without it.
                        string? self = Environment.ProcessPath;
                        if (self is null) { stderr.WriteLine("BridaZo could not find its own program file."); return 1; }
                        string folder = Path.GetDirectoryName(self)!;
                        string launcher = Path.Combine(folder, "BridaZo.com");
                        using Stream? src = typeof(Cli).Assembly.GetManifestResourceStream("BridaZo.Shim.com");
                        if (src is null) { stderr.WriteLine("This build does not contain the console launcher."); return 1; }
                        // The embedded resource is read whole into memory; the loop is needed
                        // because Read may return fewer bytes than asked, and it stops early on
                        // end of stream.
                        var bytes = new byte[src.Length];
                        for (int n = 0; n < bytes.Length;)
                        {
                            int read = src.Read(bytes, n, bytes.Length - n);
                            if (read <= 0) break;
                            n += read;
                        }
                        string config = Path.Combine(folder, "BridaZo.com.cfg");
                        string tmpLauncher = launcher + ".new", tmpConfig = config + ".new";
                        try
                        {
                            // An identical existing launcher is simply rewritten; a different file
                            // is replaced only when it still looks like a BridaZo launcher: an
                            // executable that starts with MZ and contains the launcher's message
                            // prefix as UTF-16 text.
                            if (File.Exists(launcher) && !File.ReadAllBytes(launcher).AsSpan().SequenceEqual(bytes))
                            {
                                var other = File.ReadAllBytes(launcher);
                                bool ours = other.Length >= 2 && other[0] == 'M' && other[1] == 'Z'
                                    && System.Text.Encoding.Unicode.GetString(other).Contains("BridaZo.com: ");
                                if (!ours) { stderr.WriteLine(launcher + " already exists and is not a BridaZo launcher, so it was not replaced."); return 1; }
                            }
                            // Both files are written under a .new name first and then moved over
                            // the real names, so a failed write does not leave a half-written
                            // launcher in place of a working one.
                            File.WriteAllBytes(tmpLauncher, bytes);
                            // Only the file name is stored, not the full path, so the launcher
                            // finds the program in its own folder even if that folder is later
                            // moved.
                            File.WriteAllText(tmpConfig, Path.GetFileName(self));
                            File.Move(tmpLauncher, launcher, overwrite: true);
                            File.Move(tmpConfig, config, overwrite: true);
                        }
                        catch (Exception ex) { try { File.Delete(tmpLauncher); File.Delete(tmpConfig); } catch { } stderr.WriteLine("Could not write " + launcher + ": " + ex.Message + " (is the folder writable?)"); return 1; }
                        stdout.WriteLine("Wrote " + launcher + " and BridaZo.com.cfg. From cmd or PowerShell, run BridaZo.com <command> (or just BridaZo <command>: in cmd a .com file is found before a .exe, so the bare name now goes through the launcher). The exit code is returned. Delete BridaZo.com and BridaZo.com.cfg to remove it.");
                        return 0;
                    }
                // Explainer and RollbackInspector report a WMI failure through the shared
                // Pnp.WmiFailed flag, so it is checked after the call rather than on the result.
                case "explain":
                    {
                        var items = Explainer.ForThisPc();
                        if (Pnp.WmiFailed) { stderr.WriteLine("Windows did not answer the device query (WMI). Restart the PC and try again."); return 1; }
                        return Emit(Js(items), json, stdout);
                    }
                case "rollback-inspector":
                    {
                        var report = RollbackInspector.Read();
                        if (Pnp.WmiFailed) { stderr.WriteLine("Windows did not answer the driver query (WMI). Restart the PC and try again."); return 1; }
                        return Emit(Js(report), json, stdout);
                    }
                case "safeguard-hold":
                    return Emit(Js(Safeguard.Read()), json, stdout);
                case "firmware":
                    return Emit(Js(Firmware.Read()), json, stdout);
                case "old-drivers":
                    // The progress callback is a no-op because the command line shows no progress.
                    return Emit(Js(StoreCleanup.Find((_, _) => { })), json, stdout);
                case "scheduled-scan":
                    {
                        // Always exits 0 and always prints to standard output; --json is used only
                        // by Js, to tell Export the text is headed for a file, and no file is
                        // written.
                        var result = ScheduledScan.Run(notify: true);
                        stdout.WriteLine(Js(result));
                        return 0;
                    }
                case "schedule":
                    {
                        // With no action, "schedule" behaves as "schedule status".
                        string action = rest.Count > 0 ? rest[0].ToLowerInvariant() : "status";
                        switch (action)
                        {
                            case "on":
                                {
                                    var (ok, message) = ScheduledScan.TurnOn();
                                    (ok ? stdout : stderr).WriteLine(message);
                                    return ok ? 0 : 1;
                                }
                            case "off":
                                {
                                    var (ok, message) = ScheduledScan.TurnOff();
                                    (ok ? stdout : stderr).WriteLine(message);
                                    return ok ? 0 : 1;
                                }
                            case "status":
                                {
                                    var state = ScheduledScan.State();
                                    // Any state other than the two On values is printed as off.
                                    stdout.WriteLine(state switch
                                    {
                                        TaskState.On => "on",
                                        TaskState.OnElsewhere => "on (points to a different BridaZo location)",
                                        _ => "off",
                                    });
                                    return 0;
                                }
                            default:
                                stderr.WriteLine("schedule needs on, off or status.");
                                return 2;
                        }
                    }
                case "passport":
                    {
                        // The default name uses local time to the minute (yyyyMMdd-HHmm), so two
                        // runs within the same minute choose the same folder.
                        string folder = rest.Count > 0 ? rest[0] : Path.Combine(Passport.DefaultRoot, "BridaZo-Passport-" + DateTime.Now.ToString("yyyyMMdd-HHmm"));
                        // The progress callback is discarded; only the final ok, message and
                        // manifest are used.
                        var (ok, message, manifest) = Passport.Create(folder, _ => { });
                        if (!ok) { stderr.WriteLine(message); return 1; }
                        // stdout gets a summary; the passport itself is the folder, not a stream.
                        stdout.WriteLine(Js(new
                        {
                            schema = "bridazo.passport-created/1",
                            ok,
                            folder = Path.GetFullPath(folder),
                            drivers = manifest?.Drivers.Count ?? 0,
                            files = manifest?.Files.Count ?? 0,
                        }));
                        return 0;
                    }
                case "passport-diff":
                    {
                        // Counted after the options are removed, so exactly two sources must
                        // remain; a third stray argument is also exit code 2.
                        if (rest.Count != 2) { stderr.WriteLine("passport-diff needs two arguments: A and B (a Passport folder, a passport.json, or 'live')."); return 2; }
                        var (a, aLabel, aError) = PassportDiff.LoadAny(rest[0]);
                        if (a is null) { stderr.WriteLine(aError); return 1; }
                        var (b, bLabel, bError) = PassportDiff.LoadAny(rest[1]);
                        if (b is null) { stderr.WriteLine(bError); return 1; }
                        var diff = PassportDiff.Compare(a, b, aLabel, bLabel);
                        // Same output rule as security-audit: CSV alone ends here, both writes
                        // both, neither prints JSON.
                        if (csv is not null)
                        {
                            Export.WriteFile(csv, Export.DiffCsv(diff));
                            stdout.WriteLine("Wrote " + Path.GetFullPath(csv));
                            if (json is null) return 0;
                        }
                        return Emit(Js(diff), json, stdout);
                    }
                default:
                    // Reached only for commands IsCommand accepted but no case handles, so every
                    // path out of it is exit code 2.
                    if (rest.Count > 0 && command != "passport")
                        { stderr.WriteLine("Unknown option: " + rest[0]); return 2; }
                    return 2;
            }
        }
        catch (ArgumentException ex)
        {
            // Option errors from Opt surface here as wrong arguments, exit code 2.
            stderr.WriteLine(ex.Message);
            return 2;
        }
        catch (Exception ex)
        {
            // The full exception including its stack goes to the app log; the user sees only the
            // message.
            App.Log("cli failed: " + ex);
            stderr.WriteLine("Failed: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Always returns 0, so a case that reaches Emit has succeeded; text for the console gets a
    /// trailing newline if it lacks one, while file output is written unchanged.
    /// </summary>
    private static int Emit(string text, string? file, TextWriter stdout)
    {
        if (file is null)
        {
            stdout.Write(text);
            if (!text.EndsWith('\n')) stdout.WriteLine();
        }
        else
        {
            Export.WriteFile(file, text);
            stdout.WriteLine("Wrote " + Path.GetFullPath(file));
        }
        return 0;
    }

    /// <summary>
    /// UTF-8 without a byte order mark so redirected files and pipes start with the text itself;
    /// AutoFlush keeps output from being lost if the process ends first. If the stream cannot be
    /// wrapped, writes are silently discarded.
    /// </summary>
    private static TextWriter OpenConsole(Stream s) { try { return new StreamWriter(s, new System.Text.UTF8Encoding(false)) { AutoFlush = true }; } catch { return TextWriter.Null; } }
    /// <summary>
    /// Finds the option by name, ignoring case, and removes it with its value; an option given as
    /// the last argument throws, which Run turns into exit code 2. Only the first occurrence is
    /// consumed.
    /// </summary>
    private static string? Opt(List<string> rest, string name)
    {
        int i = rest.FindIndex(a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (i < 0) return null;
        if (i + 1 >= rest.Count) throw new ArgumentException(name + " needs a file name.");
        string value = rest[i + 1];
        rest.RemoveRange(i, 2);
        return value;
    }
    /// <summary>
    /// Removes only the first occurrence; a repeated flag leaves a copy in rest.
    /// </summary>
    private static bool Flag(List<string> rest, string name)
    {
        int i = rest.FindIndex(a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (i < 0) return false;
        rest.RemoveAt(i);
        return true;
    }
}
