/*
 * Turns the state of unhealthy devices into cautious plain-English statements, and writes reports
 * as JSON or CSV. ForThisPc reads the device list once and, only if some device has a problem,
 * reads drivers, security state and update policy once each. It then builds one DeviceFacts per
 * device through FactsFor and passes it to Explain. Explain runs independent rules, so one device
 * can get several statements. Export serialises with camel-case keys, and every CSV cell passes
 * through Cell. WriteFile saves the text as UTF-8 with a byte order mark.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BridaZo.App.Tools;

/// <summary>
/// Turns plain device and driver facts into plain-English statements.
///
/// Every statement must survive this test: if a reader trusted it, would it lead
/// them to do the right thing?  If the honest answer is "perhaps not", the wording
/// is wrong and must be changed - not defended.
/// </summary>

/// <summary>The device and driver facts one explanation can be made from.</summary>
public sealed record DeviceFacts(string Device, string Class, int ProblemCode,
    Tri DriverSigned, string DriverVersion, string DriverDate,
    Tri MemoryIntegrity, Tri SecureBoot, bool DriversExcludedByPolicy, int WindowsBuild);

/// <summary>
/// One plain-English statement about a device, and the rule it came from.
/// </summary>
public sealed record Explanation(string Rule, string Text, string Basis);

public static class Explainer
{
    /// <summary>
    /// Rules are checked in a fixed order and each adds at most one entry, so the list order
    /// follows the rule order. For example, Code 43 on a Display device with an unsigned driver and
    /// Memory Integrity on yields "hvci-unsigned" and then "gpu-43".
    /// </summary>
    public static List<Explanation> Explain(DeviceFacts f)
    {
        var list = new List<Explanation>();
        // Returning here also skips the age rule, so an old driver on a healthy device produces no
        // statement.
        if (f.ProblemCode == 0) return list;   // device healthy: say nothing

        switch (f.ProblemCode)
        {
            case 52:
                var s = "Windows reports that it cannot verify the digital signature required for this device (Code 52).";
                // Only an explicit No adds this sentence. Tri.Unknown, which means no driver
                // record was found, adds nothing.
                if (f.DriverSigned == Tri.No) s += " BridaZo also could not verify the installed driver's signature.";
                if (f.SecureBoot == Tri.Yes) s += " Secure Boot is enabled. That fact alone does not show that Secure Boot caused Code 52.";
                list.Add(new Explanation("signature", s, $"Problem code 52; driver signed {f.DriverSigned}; Secure Boot {f.SecureBoot}"));
                break;
        }

        // Memory Integrity demands every driver it loads be signed.  We cannot observe
        // whether MI is actually enforced on this boot, so this stays conditional.
        if ((f.ProblemCode == 31 || f.ProblemCode == 37 || f.ProblemCode == 39 || f.ProblemCode == 43)
            && f.DriverSigned == Tri.No
            && f.MemoryIntegrity == Tri.Yes)
        {
            list.Add(new Explanation("hvci-unsigned",
                "Windows is reporting that this device's driver cannot be loaded or started. "
                + "Memory Integrity is on, and the installed driver is not verified as signed. "
                + "This can be related, but BridaZo cannot prove that Memory Integrity caused the problem.",
                $"Problem code {f.ProblemCode}; driver signed {f.DriverSigned}; Memory Integrity {f.MemoryIntegrity}"));
        }

        // A Code 28 network adapter with the policy set matches this rule and the next one, so it
        // gets two statements.
        if (f.ProblemCode == 28 && f.DriversExcludedByPolicy)
        {
            list.Add(new Explanation("no-driver-policy",
                "Windows has no driver for this device. A policy on this PC excludes "
                + "drivers from Windows quality updates, so Windows Update may not supply "
                + "one here. BridaZo does not change that policy.",
                "Problem code 28; the driver-exclusion policy is set"));
        }

        if (f.ProblemCode == 28 && f.Class.Equals("NET", StringComparison.OrdinalIgnoreCase))
        {
            list.Add(new Explanation("no-network-driver",
                "This is a network adapter without a driver, so this PC may have no "
                + "internet connection. A driver saved in a Passport or a Rescue Bundle, "
                + "or the maker's page opened on another PC, is the usual way back.",
                "Problem code 28; device class NET"));
        }

        if (f.ProblemCode == 43 && f.Class.Equals("Display", StringComparison.OrdinalIgnoreCase))
        {
            list.Add(new Explanation("gpu-43",
                "The graphics device or its driver stack reported a failure to Windows (Code 43). "
                + "The code alone does not tell BridaZo whether the cause is the driver, "
                + "firmware, hardware, or another device-state problem.",
                "Problem code 43; device class Display"));
        }

        if (f.ProblemCode == 22)
        {
            list.Add(new Explanation("disabled",
                "This device was turned off in Windows. It is not a driver fault.",
                "Problem code 22"));
        }

        if (f.ProblemCode == 24 || f.ProblemCode == 45)
        {
            list.Add(new Explanation("not-connected",
                "Windows cannot see this device now. It may be unplugged, switched off or faulty. A driver is unlikely to be the reason.",
                $"Problem code {f.ProblemCode}"));
        }

        // Age, only when there really is a driver to be old.
        if (DateTime.TryParse(f.DriverDate, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var drDate))
        {
            // Days are divided by 365.25 and floored. For example, 1100 days gives 3.01, which
            // becomes 3 and is reported, while 1095 days gives 2.998, which becomes 2 and is not.
            // An empty date, meaning no driver, fails TryParse above and skips this rule. A future
            // date gives a negative value and adds nothing.
            int years = (int)Math.Floor((DateTime.Now - drDate).TotalDays / 365.25);
            if (years >= 3)
                list.Add(new Explanation("old-driver",
                    $"The installed driver is about {years} years old. Age alone is not a fault, but a driver that old may predate the Windows version in use.",
                    "Driver date " + f.DriverDate));
        }

        return list;
    }

    /// <summary>Facts for a device whose driver has been looked up already.</summary>
    public static DeviceFacts FactsFor(PnpDevice d, PnpDriver? drv, SystemSecurity sys, bool excluded)
        => new(d.Name, d.Class, d.ProblemCode,
            drv is null ? Tri.Unknown : (drv.Signed ? Tri.Yes : Tri.No),
            drv?.Version ?? "", drv?.Date ?? "",
            sys.MemoryIntegrity, sys.SecureBoot, excluded,
            Environment.OSVersion.Version.Build);

    /// <summary>
    /// Both the name and the value are compared exactly with ordinal equality. A value such as "01"
    /// or " 1" does not count as excluding drivers.
    /// </summary>
    public static bool PolicyExcludesDrivers(UpdatePolicyReport p)
        => p.Policies.Any(x => x.Name == "ExcludeWUDriversInQualityUpdate" && x.Value == "1");

    /// <summary>Explain every device that is not healthy on this PC, right now.</summary>
    public static List<Item> ForThisPc()
    {
        var devs = Pnp.Devices().Where(d => d.ProblemCode != 0).ToList();
        // Returning here avoids reading drivers, security state and update policy when nothing
        // needs explaining.
        if (devs.Count == 0) return new();
        var drivers = Pnp.Drivers();
        var sys = SecurityAudit.ReadSystem();
        bool excl = PolicyExcludesDrivers(UpdatePolicy.Read());
        return devs.Select(d =>
        {
            // Instance ids are compared ignoring case, and the first match wins. With no match,
            // drv is null, so FactsFor reports the signature as Unknown and the version and date
            // as empty.
            var drv = drivers.FirstOrDefault(x => x.InstanceId.Equals(d.InstanceId, StringComparison.OrdinalIgnoreCase));
            var facts = FactsFor(d, drv, sys, excl);
            return new Item(d.Name, d.Class, d.ProblemCode, Explain(facts), facts);
        }).ToList();
    }

    /// <summary>One device's facts and the statements made from them.</summary>
    public sealed record Item(string Device, string Class, int Code, List<Explanation> Explanations, DeviceFacts Facts);
}

/// <summary>
/// JSON and CSV for the BridaZo product report.  JSON keys are camel case.
/// </summary>
public static class Export
{
    /// <summary>
    /// A fresh options object is built on each call. For a file, output is indented and uses
    /// relaxed escaping. Otherwise output is compact, and the default encoder escapes characters
    /// such as '+' and non-ASCII text. Enums such as Tri are written as their names.
    /// </summary>
    private static JsonSerializerOptions Opt(bool file) => new()
    {
        WriteIndented = file,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
        // A saved report keeps characters such as '+' and non-Latin text as written, not escaped.
        Encoder = file ? System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                       : System.Text.Encodings.Web.JavaScriptEncoder.Default
    };

    public static string Json(object o, bool forFile = true) => JsonSerializer.Serialize(o, Opt(forFile));

    /// <summary>CSV-safe cell: neutralises spreadsheet formulas, quotes when needed.</summary>
    public static string Cell(string? s)
    {
        // Carriage returns and line feeds become spaces, so each row stays on one CSV line.
        s = s ?? "";
        s = s.Replace("\r", " ").Replace("\n", " ");
        // A leading '-' is prefixed only when the whole cell does not parse as an
        // invariant-culture number. So "-5" and "-1.5e3" stay as they are, while "-x" becomes
        // "'-x".
        if (s.Length > 0 && (s[0] == '=' || s[0] == '+' || s[0] == '@' || s[0] == '\t' ||
            (s[0] == '-' && !double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out _))))
            s = "'" + s;
        // Quoting comes after the apostrophe prefix, so the prefix ends up inside the quotes.
        // Embedded quotes are doubled: a"b,c becomes "a""b,c".
        if (s.Contains(',') || s.Contains('"') || s.Contains(';'))
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        return s;
    }

    /// <summary>
    /// Header cells go through Cell as well. Every line, including the last, ends with CRLF. Rows
    /// are written as given, with no padding to the header's width.
    /// </summary>
    public static string Csv(string[] header, IEnumerable<string[]> rows)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(string.Join(",", header.Select(Cell))).Append("\r\n");
        foreach (var r in rows) sb.Append(string.Join(",", r.Select(Cell))).Append("\r\n");
        return sb.ToString();
    }

    public static void WriteFile(string path, string text)
    {
        // GetFullPath resolves a bare file name against the current directory, so the parent
        // folder can still be found and created.
        var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
        // The true argument makes the encoder write a UTF-8 byte order mark before the text.
        System.IO.File.WriteAllText(path, text, new System.Text.UTF8Encoding(true));
    }

    public static string DevicesCsv(List<PnpDevice> devices, List<PnpDriver> drivers)
    {
        // Grouping keeps the first driver per instance id, ignoring case. Without it, duplicate
        // ids would make ToDictionary throw.
        var byId = drivers.GroupBy(d => d.InstanceId, StringComparer.OrdinalIgnoreCase)
                          .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Rows are sorted by class, then by device name, and the values follow the header's column
        // order.
        return Csv(new[] { "Device", "Class", "Manufacturer", "ProblemCode", "Status",
            "DriverProvider", "DriverVersion", "DriverDate", "Inf", "Signed", "HardwareId", "InstanceId" },
            devices.OrderBy(d => d.Class).ThenBy(d => d.Name).Select(d =>
        {
            // A device with no driver record leaves drv null, so its driver cells are empty.
            // Signed is then blank rather than "no", which keeps unknown apart from unsigned.
            byId.TryGetValue(d.InstanceId, out var drv);
            return new[] { d.Name, d.Class, d.Manufacturer, d.ProblemCode.ToString(), d.Status,
                drv?.Provider ?? "", drv?.Version ?? "", drv?.Date ?? "", drv?.InfName ?? "",
                drv is null ? "" : (drv.Signed ? "yes" : "no"), d.HardwareId, d.InstanceId };
        }));
    }

    public static string SecurityCsv(SecurityReport r)
    {
        var header = new[] { "Name", "Path", "Version", "Company", "State", "Signature",
                             "Signer", "Verdict", "Detail", "Sha256", "AuthentiHashSha256", "Machine" };
        // Each driver in the report gives one row, with values in header order. The AuthentiHash
        // value sits under the AuthentiHashSha256 column.
        return Csv(header, r.Drivers.Select(d => new[] {
            d.Name, d.Path, d.Version, d.Company, d.State, d.Signature, d.Signer,
            d.Verdict, d.Detail, d.Sha256, d.AuthentiHash, d.Machine }));
    }

    /// <summary>
    /// Each diff item becomes one row with four cells, in header order.
    /// </summary>
    public static string DiffCsv(PassportDiff d) => Csv(
        new[] { "Kind", "Device", "Class", "Detail" },
        d.Items.Select(i => new[] { i.Kind, i.Device, i.Class, i.Detail }));
}
