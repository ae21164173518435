// Stand-in for Windows: facts about an event log in events.json in the machine folder.
namespace System.Diagnostics.Eventing.Reader;

/// <summary>Facts about one event log.</summary>
public sealed class EventLogInformation
{
    internal EventLogInformation(long recordCount) => RecordCount = recordCount;

    /// <summary>How many events the log holds; 0 for an empty or cleared log.</summary>
    public long? RecordCount { get; }
}
