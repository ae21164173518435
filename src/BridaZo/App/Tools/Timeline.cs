/*
 * Gathers driver-related events from three sources into one newest-first list: setupapi.dev.log
 * install sections, selected System event log records, and the app's own HistoryLog entries. Build
 * asks each source for entries since a cutoff, merges them and caps the count. Each source catches
 * its own failures and returns what it found, or nothing, so one unreadable source does not stop
 * the others. Followed then pairs each install with the warnings that came after it.
 */
using System.Diagnostics.Eventing.Reader;

namespace BridaZo.App.Tools;

/// <summary>
/// Kind is the string Followed matches installs on, and Warning marks the entries it counts as
/// problems after an install.
/// </summary>
public sealed record TimelineEntry(DateTime Time, string Kind, string Text, bool Warning);

/// <summary>Driver-relevant events from multiple sources on one timeline.</summary>
public static class Timeline
{
    public static List<TimelineEntry> Build(int days = 30, int max = 400)
    {
        // Local time, which matches the setupapi timestamps; Events converts it to UTC for its
        // query.
        var since = DateTime.Now.AddDays(-days);
        var all = new List<TimelineEntry>();
        all.AddRange(SetupApi(since));
        all.AddRange(Events(since));
        all.AddRange(Rain(since));
        // Example: with max 400 and 600 entries gathered, the 200 oldest are dropped.
        return all.Where(e => e.Time >= since).OrderByDescending(e => e.Time).Take(max).ToList();
    }

    private static string InfLog => Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows", "INF", "setupapi.dev.log");

    internal static IEnumerable<TimelineEntry> ParseSetupApi(IEnumerable<string> lines, DateTime since)
    {
        // Holds the most recent ">>>" header until its "Section start" line arrives; it is then
        // cleared, so each header yields at most one entry.
        string? title = null;
        foreach (var line in lines)
        {
            var m = System.Text.RegularExpressions.Regex.Match(line, @"^>>>\s+\[(?<t>.+)\]\s*$");
            if (m.Success) { title = m.Groups["t"].Value; continue; }
            if (title == null) continue;
            // The pattern stops at whole seconds, so a fractional part such as ".345" is ignored.
            var section = System.Text.RegularExpressions.Regex.Match(line, @"Section start (?<d>\d{4}/\d{2}/\d{2} \d{2}:\d{2}:\d{2})");
            if (!section.Success) continue;
            var t = title; title = null;
            if (!DateTime.TryParseExact(section.Groups["d"].Value, "yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var when)) continue;
            if (when < since) continue;
            // Titles that begin with none of the three prefixes produce no entry.
            if (t.StartsWith("Device Install", StringComparison.OrdinalIgnoreCase))
                yield return new TimelineEntry(when, "Driver install", Short(t), false);
            else if (t.StartsWith("Driver Package Import", StringComparison.OrdinalIgnoreCase) ||
                     t.StartsWith("Delete Driver Package", StringComparison.OrdinalIgnoreCase))
                yield return new TimelineEntry(when, "Driver package", Short(t), false);
        }
    }

    /// <summary>
    /// Example: a 200-character title becomes its first 160 characters plus "…".
    /// </summary>
    private static string Short(string t) => t.Length > 160 ? t[..160] + "…" : t;

    private static IEnumerable<TimelineEntry> SetupApi(DateTime since)
    {
        try
        {
            // setupapi.dev.log keeps each installation as a section:
            //   >>> [Device Install (Hardware initiated) - PCI\VEN_...]
            //   >>> Section start 2026/07/22 14:31:09.345
            // The Import-DrvPkg path (the one Windows Update takes) opens a Driver Package
            // Import subsection inside the installation section.
            using var fs = new FileStream(InfLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs);
            var lines = new List<string>();
            string? l;
            while ((l = sr.ReadLine()) != null) lines.Add(l);
            // ToList runs the lazy parser inside the try, so a failure while parsing also ends in
            // the empty result.
            return ParseSetupApi(lines, since).ToList();
        }
        catch { return Array.Empty<TimelineEntry>(); }
    }

    private static IEnumerable<TimelineEntry> Events(DateTime since)
    {
        var res = new List<TimelineEntry>();
        // Reads the System log newest-first and handles at most 120 matching records per call; any
        // failure leaves res with whatever was added before it.
        void Query(string xpathProvider, string ids, string kind, bool warn, string fallback)
        {
            try
            {
                // SystemTime is compared in UTC, so the cutoff is converted and written in
                // round-trip "o" format.
                var query = $"*[System[Provider[@Name='{xpathProvider}'] and ({ids}) and TimeCreated[@SystemTime>='{since.ToUniversalTime():o}']]]";
                var q = new EventLogQuery("System", PathType.LogName, query) { ReverseDirection = true };
                using var reader = new EventLogReader(q);
                EventRecord? rec; int n = 0;
                while ((rec = reader.ReadEvent()) != null && n++ < 120)
                {
                    using (rec)
                    {
                        if (!rec.TimeCreated.HasValue) continue;
                        string text;
                        // When no description can be formatted, the fixed fallback text for this
                        // query is used; line breaks are flattened so each entry stays on one
                        // line.
                        try { text = (rec.FormatDescription() ?? fallback).Replace("\r", " ").Replace("\n", " "); }
                        catch { text = fallback; }
                        // Update entries that mention Defender, Security Intelligence or Malicious
                        // Software Removal are dropped so they do not crowd the timeline.
                        if (xpathProvider == "Microsoft-Windows-WindowsUpdateClient" &&
                            System.Text.RegularExpressions.Regex.IsMatch(text, "Defender|Security Intelligence|Malicious Software Removal", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) continue;
                        res.Add(new TimelineEntry(rec.TimeCreated.Value, kind, text.Length > 200 ? text[..200] + "…" : text, warn));
                    }
                }
            }
            catch { }
        }
        // ID 411: Device install failure. 219/441: driver load failure. 4101: display TDR.
        Query("Microsoft-Windows-Kernel-PnP", "EventID=411 or EventID=219 or EventID=441", "Device problem", true, "A device failed to start or load its driver.");
        Query("Display", "EventID=4101", "Graphics", true, "The display driver stopped responding and recovered.");
        Query("Microsoft-Windows-WindowsUpdateClient", "EventID=19", "Windows Update", false, "Windows Update installed an update.");
        return res;
    }

    private static IEnumerable<TimelineEntry> Rain(DateTime since)
    {
        foreach (var h in HistoryLog.Read())
        {
            // Scan and Rain AI history entries are left off the timeline; an action containing
            // "fail" is shown as a warning.
            if (h.Action is "Scan" or "Rain AI") continue;
            // Entries whose time does not parse with the invariant culture are skipped.
            if (!DateTime.TryParse(h.Time, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var when)) continue;
            if (when < since) continue;
            yield return new TimelineEntry(when, "BridaZo", h.Action + (h.Detail.Length > 0 ? " — " + h.Detail : ""),
                h.Action.Contains("fail", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Sequences: driver installation followed by a warning/error within an hour.</summary>
    public static List<(TimelineEntry Install, TimelineEntry Event)> Followed(List<TimelineEntry> entries)
    {
        // Every install is checked against every warning, so one install can pair with several
        // events and one event with several installs. Example: an install at 10:00 pairs with a
        // warning at 10:45 and one at exactly 11:00, but not with one at 10:00 itself or at 11:01.
        var pairs = new List<(TimelineEntry, TimelineEntry)>();
        // Installs are setupapi device installs and BridaZo entries whose text begins with
        // "Install".
        foreach (var inst in entries.Where(e => e.Kind == "Driver install" || (e.Kind == "BridaZo" && e.Text.StartsWith("Install"))))
            foreach (var ev in entries.Where(e => e.Warning && e.Time > inst.Time && e.Time <= inst.Time.AddHours(1)))
                pairs.Add((inst, ev));
        return pairs;
    }
}
