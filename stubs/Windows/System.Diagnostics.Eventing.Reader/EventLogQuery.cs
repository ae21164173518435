// Stand-in for Windows: an event log query, answered from events.json in the machine folder.
namespace System.Diagnostics.Eventing.Reader;

/// <summary>Which events to read from a log: all of them, or those an XPath filter selects.</summary>
public class EventLogQuery
{
    /// <summary>Every event in the log <paramref name="path"/>.</summary>
    public EventLogQuery(string path, PathType pathType) : this(path, pathType, null)
    {
    }

    /// <summary>The events of the log <paramref name="path"/> that the XPath <paramref name="query"/> selects.</summary>
    public EventLogQuery(string path, PathType pathType, string? query)
    {
        Path = path;
        Query = query;
    }

    /// <summary>True to read newest first; oldest first otherwise.</summary>
    public bool ReverseDirection { get; set; }

    /// <summary>The log name.</summary>
    internal string Path { get; }

    /// <summary>The XPath filter, or null for every event.</summary>
    internal string? Query { get; }
}
