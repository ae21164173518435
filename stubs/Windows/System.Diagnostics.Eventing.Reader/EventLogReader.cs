// Stand-in for Windows: reads events from events.json in the machine folder.
using WindowsStandIn;

namespace System.Diagnostics.Eventing.Reader;

/// <summary>Reads the events a query selects, one at a time.</summary>
public class EventLogReader : IDisposable
{
    private readonly Queue<StoredEvent> _pending;

    /// <summary>
    /// Runs <paramref name="eventQuery"/>. A log that is not there throws
    /// <see cref="EventLogNotFoundException"/>; a filter the stand-in cannot read, no machine
    /// folder, or a malformed events.json throws <see cref="EventLogException"/>.
    /// </summary>
    public EventLogReader(EventLogQuery eventQuery)
    {
        Func<StoredEvent, bool> filter;
        try { filter = EventFilter.Parse(eventQuery.Query); }
        catch (FormatException e) { throw new EventLogException($"The specified query is invalid: {e.Message}"); }
        var events = EventStore.Log(eventQuery.Path).Where(filter);
        _pending = new(eventQuery.ReverseDirection ? events.Reverse() : events);
    }

    /// <summary>The next event, or null when there are no more.</summary>
    public EventRecord? ReadEvent() => _pending.TryDequeue(out var e) ? new EventRecord(e) : null;

    /// <summary>Nothing to release; here for the <c>using</c> that callers write.</summary>
    public void Dispose()
    {
    }
}
