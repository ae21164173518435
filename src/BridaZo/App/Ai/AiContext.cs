using System.Text;
using BridaZo.App.Engine;

namespace BridaZo.App.Ai;

/// <summary>
/// Turns the last scan into the short plain text Rain AI reads with each question: the device the
/// user is looking at, the drivers worth a look, the pending updates and then the rest of the
/// drivers, cut off at <see cref="MaxChars"/>.
/// </summary>
public static class AiContext
{
    /// <summary>The most characters of context sent with one question.</summary>
    public const int MaxChars = 8000;

    /// <summary>The most drivers listed under "worth a look" and the most updates listed.</summary>
    private const int MaxListed = 20;

    /// <summary>The most characters of one name or version.</summary>
    private const int MaxField = 80;

    /// <summary>
    /// Builds the context text from the scanned <paramref name="rows"/>, the device the question is
    /// about (<paramref name="selected"/>, or null) and the pending <paramref name="updates"/>.
    /// </summary>
    public static string Build(List<DeviceRow> rows, DeviceRow? selected, IEnumerable<UpdateItem> updates)
    {
        var sb = new StringBuilder();
        if (rows.Count == 0) sb.AppendLine("No driver scan has been run yet.");
        else
        {
            sb.AppendLine($"Drivers on this PC: {rows.Count} ({rows.Count(r => !r.Source.IsSigned)} unsigned, "
                + $"{rows.Count(r => r.Source.WorthReviewing)} worth a look).");
            sb.AppendLine("By category: " + string.Join(", ", rows.GroupBy(r => r.Category, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count()).Select(g => $"{One(g.Key)} {g.Count()}")) + ".");
        }

        if (selected is not null)
        {
            sb.AppendLine();
            sb.AppendLine("The device the user is asking about:");
            sb.AppendLine(Line(selected));
            if (HardwareId(selected.Source.DeviceId) is { Length: > 0 } id) sb.AppendLine("  Hardware id: " + id);
            if (selected.DateNote.Length > 0) sb.AppendLine("  Note: " + selected.DateNote);
        }

        var worth = rows.Where(r => r.Source.WorthReviewing).ToList();
        if (worth.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Worth a look (old driver of a device used directly):");
            foreach (var r in worth.Take(MaxListed)) sb.AppendLine(Line(r));
            if (worth.Count > MaxListed) sb.AppendLine($"- … and {worth.Count - MaxListed} more");
        }

        var pending = updates.Where(u => u.State != ItemState.Done).ToList();
        sb.AppendLine();
        if (pending.Count == 0) sb.AppendLine("Pending driver updates: none found.");
        else
        {
            sb.AppendLine($"Pending driver updates: {pending.Count}");
            foreach (var u in pending.Take(MaxListed))
            {
                sb.AppendLine($"- {One(u.Device)} ({One(u.Category)}): {Version(u.CurrentVersion, u.CurrentDate)} -> "
                    + $"{Version(u.NewVersion, u.NewDate)}, from {One(u.Source)}"
                    + (u.State == ItemState.Failed ? ", last install failed" : ""));
            }
            if (pending.Count > MaxListed) sb.AppendLine($"- … and {pending.Count - MaxListed} more");
        }

        // The remaining drivers fill what is left of the budget, by category.
        var rest = rows.Where(r => r != selected && !r.Source.WorthReviewing)
            .OrderBy(r => r.Category, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
        if (rest.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Other drivers:");
            var listed = 0;
            foreach (var r in rest)
            {
                var line = Line(r);
                if (sb.Length + line.Length + 40 > MaxChars) break;
                sb.AppendLine(line);
                listed++;
            }
            if (listed < rest.Count) sb.AppendLine($"- … and {rest.Count - listed} more not listed");
        }

        var text = sb.ToString().TrimEnd();
        return text.Length <= MaxChars ? text : text[..(MaxChars - 1)] + "…";
    }

    /// <summary>One driver as one line: name, category, maker, version, date, age, signature, status.</summary>
    private static string Line(DeviceRow r) =>
        $"- {One(r.Name)} ({One(r.Category)}, {One(r.Vendor)}): version {One(r.Version)}, "
        + (r.Source.Date is null ? "no date" : $"dated {r.DateText}, {r.AgeText} old")
        + $", {r.SignedText.ToLowerInvariant()}, {r.Status.ToLowerInvariant()}";

    /// <summary>A version with its date when known ("1.2.3 (2021-01-05)"), or "unknown".</summary>
    private static string Version(string version, DateTime? date) =>
        (version.Length > 0 ? One(version) : "unknown") + (date is { } d ? $" ({d:yyyy-MM-dd})" : "");

    /// <summary>The bus and hardware part of a device instance id ("PCI\VEN_10DE&amp;DEV_1C82…"), without
    /// the instance part that can hold a serial number.</summary>
    private static string HardwareId(string deviceId)
    {
        var parts = deviceId.Split('\\');
        return parts.Length >= 2 ? One(parts[0] + "\\" + parts[1]) : "";
    }

    /// <summary>A field on one line (line breaks and runs of spaces become one space), at most
    /// <see cref="MaxField"/> characters.</summary>
    private static string One(string s)
    {
        var flat = string.Join(' ', s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return flat.Length <= MaxField ? flat : flat[..(MaxField - 1)] + "…";
    }
}
