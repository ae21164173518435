using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BridaZo.App.Tools;

/// <summary>
/// Compatibility safeguard holds: Windows records when an in-place upgrade is held back
/// for this machine. The records live per target Windows version under
/// HKLM\...\AppCompatFlags\TargetVersionUpgradeExperienceIndicators, and the current
/// OS-wide overall status lives separately under ...\AppCompatFlags\Appraiser\GWX.
///
/// The stored text is a local record and can be out of date (see the stale notice).
/// This tool reports what is recorded; it does not change it.
/// </summary>
public sealed record SafeguardTarget(string Target, string State, string BlockId,
                                     string Reason, string DataExpiry, string Note);

public sealed class SafeguardReport
{
    public string Schema { get; set; } = "bridazo.safeguard-hold/1";
    public string Generated { get; set; } = "";
    public string Overall { get; set; } = "CannotDetermine";   // Active | NoneReported | CannotDetermine
    public List<SafeguardTarget> Targets { get; set; } = new();
    public string Notice { get; set; } = "";
    public string InfoUrl { get; set; } = "https://learn.microsoft.com/windows/release-health/";
}

public static class Safeguard
{
    public const string Key = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\TargetVersionUpgradeExperienceIndicators";
    public const string Stale = "This is a local record kept by Windows. It can be out of date: check Windows Update or the Windows release health page for the current status.";
    public const string GwxKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Appraiser\GWX";
    public const string OlderRecord =
        "An older target-version record still contains a hold value. Windows' current overall "
        + "safeguard status does not report an active hold.";

    /// <summary>Pure evaluation: registry values in, knowledge out. Values are read via
    /// plain delegates so this can be tested without the registry.</summary>
    public static SafeguardReport Evaluate(object? gwxStatus, IEnumerable<string> subkeys,
                                           Func<string, string, object?> read)
    {
        var report = new SafeguardReport { Generated = DateTime.UtcNow.ToString("o"), Notice = Stale };
        // GStatus may be stored as a DWORD or as a string; anything else parses to null.
        int? global = gwxStatus is int i ? i : int.TryParse(gwxStatus as string, out var gi) ? gi : null;
        // Status 0 means a hold and 2 means none; any other value or a missing value is unknown.
        report.Overall = global == 0 ? "Active" : global == 2 ? "NoneReported" : "CannotDetermine";

        // Only subkeys whose names start with GE or NI are read, in case-insensitive name order.
        foreach (var name in subkeys.Where(n => n.StartsWith("GE", StringComparison.OrdinalIgnoreCase) || n.StartsWith("NI", StringComparison.OrdinalIgnoreCase))
                                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            string Str(string at) => Convert.ToString(read(name, at)) ?? "";
            var gStatus = read(name, "GStatus");
            int? status = gStatus is int s ? s
                        : int.TryParse(gStatus as string, out var si) ? si : null;
            string blockId = Str("GatedBlockId");
            string reason = Str("GatedBlockReason");
            // Subkeys with no status, block ID or reason are left out so empty records add no
            // rows.
            if (status == null && blockId.Length == 0 && reason.Length == 0) continue;

            string state = status == 0 ? "Active" : status == 2 ? "NoneReported" : "CannotDetermine";
            string note = status == 0 ? (global == 2 ? OlderRecord : "Windows has recorded a safeguard hold for this target. The hold is not necessarily caused by a driver unless the reason says so.")
                          : status == 2 ? "Windows records no safeguard hold for this target." : "Windows recorded a status BridaZo does not recognise.";
            // A per-target hold is shown as "OlderRecord" only when the global GWX status reports
            // no hold, so an older record does not contradict the current overall status.
            if (status == 0 && global == 2) state = "OlderRecord";
            report.Targets.Add(new SafeguardTarget(Pretty(name), state, blockId, reason,
                                                   Str("DataExpiryDate"), note));
        }
        return report;
    }

    /// <summary>"GE23H2" -> "Windows 11, version 23H2 (GE23H2)".</summary>
    public static string Pretty(string key)
    {
        // Only GE names of the form two digits, H, digit are made readable. NI names and others
        // are shown unchanged.
        var m = Regex.Match(key, @"^GE(\d\dH\d)$", RegexOptions.IgnoreCase);
        return m.Success ? $"Windows 11, version {m.Groups[1].Value.ToUpperInvariant()} ({key})" : key;
    }

    public static SafeguardReport Read()
    {
        try
        {
            // The 64-bit view is used so a 32-bit process reads the same keys instead of the
            // redirected ones.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            object? global = null;
            // A failure reading GWX leaves the global status null, which means CannotDetermine,
            // and the per-target records are still read.
            try { using var g = root.OpenSubKey(GwxKey); global = g?.GetValue("GStatus"); } catch { }
            using var key = root.OpenSubKey(Key);
            if (key == null) return Evaluate(global, Array.Empty<string>(), (_, _) => null);
            return Evaluate(global, key.GetSubKeyNames(), (sub, v) =>
            {
                try { using var sk = key.OpenSubKey(sub); return sk?.GetValue(v); } catch { return null; }
            });
        }
        catch { return Evaluate(null, Array.Empty<string>(), (_, _) => null); }
    }
}
