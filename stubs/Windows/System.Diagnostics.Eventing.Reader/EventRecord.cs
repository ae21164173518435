// Stand-in for Windows: one event, read from events.json in the machine folder.
using WindowsStandIn;

namespace System.Diagnostics.Eventing.Reader;

/// <summary>One event from a log.</summary>
public class EventRecord : IDisposable
{
    private readonly StoredEvent _event;

    internal EventRecord(StoredEvent stored)
    {
        _event = stored;
        Properties = stored.Properties.Select(v => new EventProperty(v)).ToList();
    }

    /// <summary>The event id, such as 1000 for an application crash.</summary>
    public int Id => _event.Id;

    /// <summary>The name of the provider that wrote the event, such as <c>Application Error</c>.</summary>
    public string ProviderName => _event.Provider;

    /// <summary>When the event was written, in local time; null when events.json gives no time.</summary>
    public DateTime? TimeCreated => _event.Time?.LocalDateTime;

    /// <summary>The event's number in its log.</summary>
    public long? RecordId => _event.RecordId;

    /// <summary>The event's data items in order, such as the faulting application and its version.</summary>
    public IList<EventProperty> Properties { get; }

    /// <summary>The event's message, or null when it has none.</summary>
    public string? FormatDescription() => _event.Message;

    /// <summary>Nothing to release; here for the <c>using</c> that callers write.</summary>
    public void Dispose()
    {
    }
}
