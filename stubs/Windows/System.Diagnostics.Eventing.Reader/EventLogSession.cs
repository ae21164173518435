// Stand-in for Windows: facts about the event logs in events.json in the machine folder.
using WindowsStandIn;

namespace System.Diagnostics.Eventing.Reader;

/// <summary>A connection to the event log service, for facts about a log.</summary>
public class EventLogSession
{
    /// <summary>
    /// Facts about the log <paramref name="logName"/>. A log that is not there throws
    /// <see cref="EventLogNotFoundException"/>.
    /// </summary>
    public EventLogInformation GetLogInformation(string logName, PathType pathType) =>
        new(EventStore.Log(logName).Count);
}
