using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace BridaZo.App.Tools;

/// <summary>
/// System Restore checkpoints. Windows makes at most one per 24 hours and may ignore the
/// request, so this always asks for the newest restore point afterwards and reports
/// honestly — "created", "fresh enough", or "unavailable" — never assuming success.
/// </summary>
public static class RestorePoint
{
    /// <summary>
    /// The create attempt and the read-back are separate try blocks, so the newest point is still
    /// reported when Checkpoint-Computer is refused, for example by the daily limit.
    /// </summary>
    private const string Script =
        "$ErrorActionPreference='Stop'; $err=''; " +
        "try { Checkpoint-Computer -Description '{DESC}' -RestorePointType APPLICATION_INSTALL } catch { $err=$_.Exception.Message }; " +
        "Write-Output ('ERR:' + $err); " +
        "try { $rp = Get-ComputerRestorePoint | Sort-Object SequenceNumber -Descending | Select-Object -First 1; " +
        "if ($rp) { Write-Output ('LAST:' + [Management.ManagementDateTimeConverter]::ToDateTime($rp.CreationTime).ToString('o')) } } catch { }";

    private static (string Error, DateTime? Last) Query(string description)
    {
        // The description is embedded inside single quotes in a double-quoted command line, so
        // every character outside letters, digits, space and . , _ - is stripped first.
        var cmd = Script.Replace("{DESC}", Regex.Replace(description, "[^A-Za-z0-9 .,_-]", ""));
        // The timeout is 150 seconds because creating a checkpoint can take a long time.
        var (_, output) = Pnp.Run(Pnp.PowerShell(),
            "-NoProfile -NonInteractive -Command \"" + cmd + "\"", 150000);
        var err = "";
        DateTime? last = null;
        foreach (var line in output.Split('\n').Select(l => l.Trim()))
        {
            // Output is matched by the "ERR:" and "LAST:" prefixes; any other lines are ignored.
            // An empty ERR means the create call raised nothing.
            if (line.StartsWith("ERR:")) err = line[4..].Trim();
            else if (line.StartsWith("LAST:") &&
                     DateTime.TryParse(line[5..], CultureInfo.InvariantCulture,
                         DateTimeStyles.RoundtripKind, out var t))
                last = t;
        }
        return (err, last);
    }

    /// <summary>
    /// Create a restore point, or report that a recent one already exists.
    /// Windows allows one restore point per day by default, and a second request inside
    /// that window reuses the existing one — so a recent point counts as available.
    /// No attempt is made to force a point past that limit.
    /// </summary>
    public static (bool Available, string Message) Ensure(string description)
    {
        var asked = DateTime.Now;
        var (error, last) = Query(description);
        // A point counts when it is under 25 hours old. The extra hour covers the 24-hour Windows
        // limit plus clock slack. A newest point older than the request means Windows reused that
        // point instead of making a new one (the daily limit is only a warning, not an error).
        if (last != null && DateTime.Now - last.Value.ToLocalTime() < TimeSpan.FromHours(25))
            return (true, error.Length == 0 && last.Value.ToLocalTime() >= asked ? "A restore point was created."
                                            : $"Windows allows one restore point per day; the one from {last.Value.ToLocalTime():g} is fresh enough.");
        return (false, error.Length > 0 ? error
            : "No restore point could be created. System Protection may be turned off for this drive.");
    }

    public static DateTime? Newest()
    {
        var (_, output) = Pnp.Run(Pnp.PowerShell(),
            "-NoProfile -NonInteractive -Command \"try { $rp = Get-ComputerRestorePoint | Sort-Object SequenceNumber -Descending | Select-Object -First 1; " +
            "if ($rp) { Write-Output ('LAST:' + [Management.ManagementDateTimeConverter]::ToDateTime($rp.CreationTime).ToString('o')) } } catch { }\"", 60000);
        foreach (var line in output.Split('\n').Select(l => l.Trim()))
            if (line.StartsWith("LAST:") && DateTime.TryParse(line[5..], CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var t))
                return t.ToLocalTime();
        return null;
    }
}
