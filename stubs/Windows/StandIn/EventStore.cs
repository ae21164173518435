// Stand-in for Windows: the event logs, read from events.json in the machine folder.
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Text.Json;

namespace WindowsStandIn;

/// <summary>One event as events.json gives it.</summary>
internal sealed record StoredEvent(string Provider, int Id, DateTimeOffset? Time, long RecordId, string? Message, IReadOnlyList<object?> Properties);

/// <summary>
/// Reads <c>events.json</c>: an object whose keys are log names (<c>Application</c>,
/// <c>System</c>, …), each an array of events:
/// <c>{ "Provider": "Application Error", "Id": 1000, "Time": "2026-12-01T10:00:00Z", "RecordId": 1,
/// "Message": "…", "Properties": ["app.exe", "1.2.3"] }</c>. Only Provider and Id are needed; Time
/// without an offset is UTC, RecordId defaults to the event's place in the array (from 1), and
/// Properties are typed as <see cref="JsonValues.ToClr"/> says. Other fields are ignored. Log and
/// field names match without regard to case.
/// </summary>
internal static class EventStore
{
    /// <summary>
    /// The events of <paramref name="logName"/>, oldest first (by Time, then RecordId). Throws
    /// <see cref="EventLogNotFoundException"/> when the log (or events.json) is not there and
    /// <see cref="EventLogException"/> when there is no machine folder or events.json is malformed.
    /// </summary>
    public static List<StoredEvent> Log(string logName)
    {
        string path;
        try { path = MachineFolder.File("events.json"); }
        catch (DirectoryNotFoundException e) { throw new EventLogException(e.Message); }
        if (!File.Exists(path)) throw new EventLogNotFoundException($"The specified channel could not be found: {logName} (there is no {path}).");

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path), JsonValues.Options);
            var log = doc.RootElement.EnumerateObject()
                .FirstOrDefault(p => string.Equals(p.Name, logName, StringComparison.OrdinalIgnoreCase));
            if (log.Value.ValueKind == JsonValueKind.Undefined)
                throw new EventLogNotFoundException($"The specified channel could not be found: {logName}.");
            return log.Value.EnumerateArray()
                .Select((e, i) => Read(e, i + 1))
                .OrderBy(e => e.Time ?? DateTimeOffset.MinValue)
                .ThenBy(e => e.RecordId)
                .ToList();
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or InvalidDataException or FormatException)
        {
            throw new EventLogException($"{path} could not be read: {e.Message}");
        }
    }

    private static StoredEvent Read(JsonElement e, int place) => new(
        JsonValues.Field(e, "Provider")?.GetString() ?? "",
        JsonValues.Field(e, "Id")?.GetInt32() ?? 0,
        JsonValues.Field(e, "Time")?.GetString() is { } time
            ? DateTimeOffset.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal)
            : null,
        JsonValues.Field(e, "RecordId")?.GetInt64() ?? place,
        JsonValues.Field(e, "Message")?.GetString(),
        JsonValues.Field(e, "Properties")?.EnumerateArray().Select(JsonValues.ToClr).ToList() ?? []);
}
