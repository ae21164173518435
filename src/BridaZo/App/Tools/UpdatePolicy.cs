/*
 * Builds a report of how Windows Update is set up to deliver drivers on this PC, then asks the
 * Windows Update Agent which driver updates it offers. Read works out whether the PC is
 * domain-joined (via WMI) and MDM-enrolled (via the registry), then hands Evaluate a registry
 * reader over the 64-bit HKLM view. Evaluate turns those values into a source description, a list
 * of policy facts and a management note. Search then starts this same executable as a child
 * process in worker mode. It reads the child's standard output as a JSON report and copies only
 * the search fields into the caller's report.
 */
namespace BridaZo.App.Tools;
using System;
using System.Collections.Generic;
using System.Management;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

// Reads the Windows Update driver policies from the registry and asks the configured
// update source what driver updates it offers. A PC managed by an organisation (WSUS,
// Group Policy, Intune/MDM) may point driver updates at a server inside that
// organisation — BridaZo records the managed source and the policies that govern it.
public static class UpdatePolicy
{
    /// <summary>
    /// SearchInProcess uses this as the CheckDetail when the search succeeds but returns zero
    /// updates.
    /// </summary>
    public const string NoUpdates = "No applicable driver updates were returned by the configured update source.";

    /// <summary>
    /// Opens the 64-bit view explicitly, so a 32-bit process is not redirected to WOW6432Node. A
    /// missing key, a missing value or any exception all yield null, which Evaluate then treats as
    /// "not set".
    /// </summary>
    static object Hklm(string key, string name)
    {
        try { using var b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
              using var k = b.OpenSubKey(key); return k?.GetValue(name); }
        catch { return null; }
    }

    /// <summary>
    /// Values are read through the reg delegate, so any reader with this signature can supply them.
    /// A value that is absent, or is not a DWORD (boxed as int), fails the "as int?" cast and
    /// becomes the -1 sentinel that rec skips.
    /// </summary>
    public static UpdatePolicyReport Evaluate(Func<string, string, object> reg, bool domainJoined, bool mdmEnrolled)
    {
        // Round-trip "o" format in UTC, so the timestamp carries no local offset.
        var r = new UpdatePolicyReport { Generated = DateTime.UtcNow.ToString("o") };
        var wu = reg(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", "WUServer") as string ?? "";
        int useWuServer = (reg(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU", "UseWUServer") as int?) ?? -1;
        int noInternet = (reg(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", "DoNotConnectToWindowsUpdateInternetLocations") as int?) ?? -1;
        int driversExcluded = (reg(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", "ExcludeWUDriversInQualityUpdate") as int?) ?? -1;
        int driversExcludedMdm = (reg(@"SOFTWARE\Microsoft\PolicyManager\current\device\Update", "ExcludeWUDriversInQualityUpdate") as int?) ?? -1;
        int updateSource = (reg(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", "SetPolicyDrivenUpdateSourceForDriverUpdates") as int?) ?? -1;
        int disableWUAccess = (reg(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", "DisableWindowsUpdateAccess") as int?) ?? -1;
        int classPolicy = (reg(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU", "UseUpdateClassPolicySource") as int?) ?? -1;
        // Example: a 6.3 kernel gives Major 6, which is true; 10.0 build 10586 fails the build
        // test, which is also true; 10.0 build 19045 gives false.
        bool driverPolicyUnavailable = Environment.OSVersion.Version.Major < 10 || Environment.OSVersion.Version.Build < 14393;

        // ---- what source driver updates come from ----
        if (useWuServer == 1 && wu.Length > 0) { r.Source = "Managed update server (WSUS)"; r.SourceDetail = wu; }
        else r.Source = "Windows Update (default)";
        // SourceDetail is still null for the default source, and null plus a string gives just the
        // string. Trim then removes the leading space, so the detail does not start with a blank.
        if (noInternet == 1)
            r.SourceDetail = (r.SourceDetail + " Policy: do not connect to Windows Update Internet locations is enabled, so public Windows Update access is restricted by policy.").Trim();
        // The driver source is only described here when the class-policy switch is 1. Any value
        // other than 0 or 1 gets the generic sentence.
        if (classPolicy == 1 && updateSource >= 0)
            r.SourceDetail = (r.SourceDetail + (updateSource == 1 ? " Driver updates are set by policy to come from the managed update server."
                              : updateSource == 0 ? " Driver updates are set by policy to come from Windows Update."
                              : " A driver update source is set by policy.")).Trim();

        // Records one fact only when the value was present, i.e. v is 0 or more. The meaning
        // delegate turns that value into text, and the fact is appended to r.Policies in call
        // order.
        void rec(string name, int v, string where, Func<int, string> meaning)
        { if (v >= 0) r.Policies.Add(new PolicyFact(name, v.ToString(), where, meaning(v))); }
        // WUServer is listed whenever it is set, even if UseWUServer is not 1 and so does not
        // select it as the source.
        if (wu.Length > 0) r.Policies.Add(new PolicyFact("WUServer", wu, "Group Policy", "The update server this PC is told to use."));
        rec("UseWUServer", useWuServer, "Group Policy", v => v == 1 ? "This PC uses the update server above." : "The update server above is not used.");
        rec("DoNotConnectToWindowsUpdateInternetLocations", noInternet, "Group Policy",
            v => v == 1 ? "Public Windows Update access is restricted by policy. With an update server configured, searches go there instead." : "Windows Update on the Internet may be contacted.");
        rec("DisableWindowsUpdateAccess", disableWUAccess, "Group Policy",
            v => v == 1 ? "Users cannot use Windows Update features. Background scans, downloads and installs can still continue under other policies." : "Windows Update access is not disabled.");
        rec("UseUpdateClassPolicySource", classPolicy, "Group Policy", v => v == 1 ? "Class-specific update sources (such as the driver source) are in effect." : "Class-specific update sources are not in effect.");
        // When UseUpdateClassPolicySource is absent (-1) or not 1, the meaning is prefixed with a
        // caveat instead of being dropped.
        rec("SetPolicyDrivenUpdateSourceForDriverUpdates", updateSource, "Group Policy", v =>
            (classPolicy == 1 ? "" : "Configured, but not confirmed effective: UseUpdateClassPolicySource is not 1. ")
            + (v == 1 ? "Driver updates come from the managed update server."
               : v == 0 ? "Driver updates come from Windows Update." : "A driver update source is set by policy."));
        rec("ExcludeWUDriversInQualityUpdate", driversExcluded, "Group Policy",
            v => v == 1 ? "Drivers are excluded from Windows quality updates." : "Drivers are not excluded by this policy.");
        // Same value name as the Group Policy entry but read from the MDM PolicyManager key. Both
        // can appear as separate facts, told apart by their where label.
        rec("ExcludeWUDriversInQualityUpdate", driversExcludedMdm, "MDM (Intune or similar)",
            v => v == 1 ? "Drivers are excluded from Windows quality updates." : "Drivers are not excluded by this policy.");
        // Either source set to 1 is enough. Values of 0 or absent (-1) in both give the "not
        // found" text.
        r.DriversPolicy = driversExcluded == 1 || driversExcludedMdm == 1
            ? "A policy on this PC excludes drivers from Windows quality updates, so Windows Update may not offer drivers here. BridaZo does not change this."
            : "No policy that excludes drivers from Windows Update was found among the policies BridaZo reads.";
        // Appended after either branch, so a pre-14393 system gets both sentences.
        if (driverPolicyUnavailable)
            r.DriversPolicy += " This Windows version predates the driver-exclusion policy and device-management (MDM) settings, so they are not available here.";

        // ---- is this a managed PC ----
        r.Managed = (domainJoined ? "Joined to a domain. " : "Not joined to a domain. ")
                  + (mdmEnrolled ? "A device-management (MDM) enrollment is present." : "No device-management (MDM) enrollment was found.");
        // The override warning is added if either the domain flag or the MDM flag is true.
        if (domainJoined || mdmEnrolled) r.Managed += " Settings from your organisation can override what you see here.";
        return r;
    }

    /// <summary>
    /// Each probe fails independently and leaves its flag false, so a broken WMI or registry read
    /// still produces a report.
    /// </summary>
    public static UpdatePolicyReport Read()
    {
        bool domain = false, mdm = false;
        try
        {
            // Only the first instance whose PartOfDomain is a bool is used.
            using var s = new ManagementObjectSearcher("SELECT PartOfDomain FROM Win32_ComputerSystem");
            foreach (ManagementObject c in s.Get())
                if (c["PartOfDomain"] is bool b) { domain = b; break; }
        }
        catch { }
        // Counts as MDM-enrolled if any enrollment subkey has a non-empty ProviderID string.
        // Subkeys without one, or with a non-string value, are skipped.
        try
        {
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var e = k.OpenSubKey(@"SOFTWARE\Microsoft\Enrollments");
            if (e != null) foreach (var id in e.GetSubKeyNames())
            { using var s = e.OpenSubKey(id);
              if ((s?.GetValue("ProviderID") as string) is { Length: > 0 }) { mdm = true; break; } }
        }
        catch { }
        // Hklm matches Evaluate's reader signature, so the live registry is what gets evaluated.
        return Evaluate(Hklm, domain, mdm);
    }

    // Runs the search in a separate process under a deadline. COM gives no way to bound
    // how long a call takes, so the whole thing is run out of process — a scan that
    // hangs can never block the window, and an orphaned one is killed at the deadline.
    public static void Search(UpdatePolicyReport r, int timeoutSeconds = 120)
    {
        // Any failure to locate, start or parse the worker lands in the catch below as
        // CouldNotCheck, leaving the policy fields from Evaluate untouched.
        try
        {
            // Re-enter this same executable in its worker mode, so the search
            // runs out of process and the deadline can kill it.
            var exe = Environment.ProcessPath
                      ?? throw new InvalidOperationException("BridaZo could not find its own program file.");
            var workerArguments = "update-search-worker";
            // Under the dotnet host, ProcessPath is the host itself, so the app's own path
            // (argument 0) is passed first. It is quoted so a path with spaces stays one argument.
            if (Path.GetFileNameWithoutExtension(exe).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
                workerArguments = "\"" + Environment.GetCommandLineArgs()[0] + "\" " + workerArguments;
            var psi = new ProcessStartInfo(exe, workerArguments);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using var p = Process.Start(psi) ?? throw new InvalidOperationException("The search could not be started.");

            // Reading starts before the wait. If stdout were only read after WaitForExit, a full
            // pipe buffer would stall the child until the deadline.
            var output = p.StandardOutput.ReadToEndAsync();
            var errors = p.StandardError.ReadToEndAsync();    // drained so a chatty scan never blocks
            // The deadline is in milliseconds: the default 120 seconds gives 120000. Kill
            // failures, for example when the process has just exited, are ignored so the timeout
            // result is still written.
            if (!p.WaitForExit(timeoutSeconds * 1000))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                r.Queried = "Windows Update Agent default source";
                r.CheckState = "CouldNotCheck";
                r.CheckDetail = $"The Windows Update search timed out after {timeoutSeconds} seconds and was cancelled.";
                return;
            }

            // Result waits for the stream to close. Empty or malformed output throws a
            // JsonException, which is reported through the catch as "Could not check" with its
            // message.
            var got = JsonSerializer.Deserialize<UpdatePolicyReport>(output.Result,
                          new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Only the two states the worker sets are accepted. A null report or a missing or
            // unknown CheckState becomes the generic failure.
            if (got is null || got.CheckState is not ("Ok" or "CouldNotCheck"))
            {
                r.CheckState = "CouldNotCheck";
                r.CheckDetail = "Could not check: the search returned no usable answer.";
                return;
            }
            // Only the four search fields are copied, so Source, Policies and the other policy
            // fields already in r are kept.
            r.Queried = got.Queried; r.CheckState = got.CheckState; r.CheckDetail = got.CheckDetail; r.Updates = got.Updates;
        }
        catch (Exception ex)
        {
            r.CheckState = "CouldNotCheck";
            r.CheckDetail = "Could not check: " + ex.Message;
        }
    }

    // Runs in the worker process. Optional update properties are read through SafeText,
    // so one that cannot be read leaves a blank field instead of failing the whole check.
    public static void SearchInProcess(UpdatePolicyReport r)
    {
        // The COM objects are late-bound through dynamic, so no interop assembly is referenced,
        // and member errors surface as exceptions at run time.
        try
        {
            // GetTypeFromProgID returns null when the ProgID is not registered; that turns into
            // the thrown message shown in CheckDetail.
            dynamic session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session")
                              ?? throw new InvalidOperationException("The Windows Update service is not available on this PC."))!;
            dynamic searcher = session.CreateUpdateSearcher();
            // 0 is ssDefault: the agent searches the source its configuration points to.
            searcher.ServerSelection = 0;
            // Queried is set before the search runs, so it survives into the report even when
            // Search throws.
            r.Queried = "Windows Update Agent default source" + ServiceName();

            // Asks only for driver updates that are neither installed nor hidden.
            dynamic result = searcher.Search("IsInstalled=0 and Type='Driver' and IsHidden=0");
            var list = new List<WuDriverUpdate>();
            foreach (dynamic u in (System.Collections.IEnumerable)result.Updates)
            {
                string cls = SafeText(() => u.DriverClass);
                string ttl = SafeText(() => u.Title);
                string verDate = "";
                // A missing date, or one that is not a DateTime, leaves verDate as an empty
                // string.
                try { verDate = ((DateTime)u.DriverVerDate).ToString("yyyy-MM-dd"); } catch { /* some drivers carry no date */ }
                list.Add(new WuDriverUpdate(ttl,
                    SafeText(() => u.DriverManufacturer), cls,
                    SafeText(() => u.DriverModel),
                    verDate,
                    SafeText(() => u.DriverHardwareID),
                    cls.Equals("Firmware", StringComparison.OrdinalIgnoreCase) || ttl.Contains("firmware", StringComparison.OrdinalIgnoreCase)));
            }
            r.Updates = list;
            r.CheckState = "Ok";
            // For example, three results give "3 driver update(s) were returned…".
            r.CheckDetail = list.Count == 0 ? NoUpdates : $"{list.Count} driver update(s) were returned by the configured update source.";
        }
        catch (Exception ex)
        {
            r.CheckState = "CouldNotCheck";
            // HResult is a negative int for failures. The uint cast prints it as eight hex digits,
            // e.g. -1 becomes 0xFFFFFFFF.
            r.CheckDetail = "Could not check: " + (ex is System.Runtime.InteropServices.COMException ce
                ? $"the update service returned error 0x{(uint)ce.HResult:X8}. The PC may be offline, or the update server may be unreachable."
                : ex.Message);
        }
    }

    // Purely cosmetic — a failure here must never hide the real error above.
    static string ServiceName()
    {
        // Returns " (Name)" or " (Name, managed)" for the first service marked as the default AU
        // service. With no such service or any error, it returns an empty string.
        try
        {
            var manager = Type.GetTypeFromProgID("Microsoft.Update.ServiceManager");
            if (manager == null) return "";
            dynamic sm = Activator.CreateInstance(manager)!;
            foreach (dynamic svc in (System.Collections.IEnumerable)sm.Services)
                if ((bool)svc.IsDefaultAUService) return $" ({(string)Convert.ToString(svc.Name)}{((bool)svc.IsManaged ? ", managed" : "")})";
        }
        catch { }
        return "";
    }

    // Returns the value as text, or an empty string when reading it fails.
    internal static string SafeText(Func<object> f) { try { return Convert.ToString(f()) ?? ""; } catch { return ""; } }
}
