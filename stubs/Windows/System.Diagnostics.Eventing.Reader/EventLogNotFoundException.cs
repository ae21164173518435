// Stand-in for Windows: a log that events.json in the machine folder does not have.
namespace System.Diagnostics.Eventing.Reader;

/// <summary>The event log asked for does not exist.</summary>
public class EventLogNotFoundException : EventLogException
{
    internal EventLogNotFoundException(string message) : base(message)
    {
    }
}
