// Stand-in for Windows: how the event log service failing shows, for example when the machine
// folder is missing or events.json is malformed.
namespace System.Diagnostics.Eventing.Reader;

/// <summary>An event log could not be read.</summary>
public class EventLogException : Exception
{
    internal EventLogException(string message) : base(message)
    {
    }
}
