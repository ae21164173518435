// Stand-in for Windows: how an event log is named; the logs are in events.json in the machine folder.
namespace System.Diagnostics.Eventing.Reader;

/// <summary>What the path of an event log query is.</summary>
public enum PathType
{
    /// <summary>The name of a log, such as <c>System</c> or <c>Application</c>.</summary>
    LogName = 1,
}
