using System.Diagnostics.Eventing.Reader;
using RainCleaner.Core.History;

namespace RainCleaner.Core.Doctor;

/// <summary>
/// Windows writes most of what the story needs into its own logs, and has since
/// long before anyone asked. Execution times, crashes, shutdowns and pending
/// updates answer "what happened" without this machine having watched a thing.
/// </summary>
public abstract class EventLogSource : ITimelineSource
{
    public abstract string Id { get; }

    /// <summary>Which log the events live in.</summary>
    protected abstract string LogName { get; }

    /// <summary>Provider name and event ids worth reading. Everything else is noise.</summary>
    protected abstract (string Provider, int Id)[] Events { get; }

    protected abstract TimelineEvent? Map(EventRecord record);

    public SourceResult Read(DateTimeOffset since, CancellationToken cancellation)
    {
        var gathered = new List<TimelineEvent>();

        // Bounded in the query itself: reading a log and sorting out what the
        // window is later has meant scanning the whole application log on a
        // machine with years of history in it.
        var selection = string.Join(" or ", Events.Select(e => $"(Provider[@Name='{e.Provider}'] and EventID={e.Id})"));
        // Negative spans clamp to zero, so a "since" in the future asks only for events stamped
        // now. Going back one hour gives 3600000, which timediff compares against each event's age
        // in milliseconds.
        var backMs = (long)Math.Max(0, (DateTimeOffset.Now - since).TotalMilliseconds);
        // Provider names are pasted into the XPath as written, so a name with a quote in it would
        // break the query.
        var filter = $"*[System[TimeCreated[timediff(@SystemTime) <= {backMs}] and ({selection})]]";

        try
        {
            // An empty or freshly cleared log is a normal state, not a failure.
            var count = new EventLogSession().GetLogInformation(LogName, PathType.LogName).RecordCount;
            // A null count is treated like zero: no records to read, and the result is marked as
            // not covering the window.
            if (count is null or 0)
                return new SourceResult(Id, gathered, HasData: false, "the log is empty or was cleared");

            // Read before the filtered query so the coverage note reflects the log's own start,
            // not the first matching event.
            var oldest = OldestRecordTime();

            using var reader = new EventLogReader(new EventLogQuery(LogName, PathType.LogName, filter));
            for (var record = reader.ReadEvent(); record is not null; record = reader.ReadEvent())
            {
                cancellation.ThrowIfCancellationRequested();
                // Each record is disposed as soon as it has been mapped, so handles do not pile up
                // across a long log.
                using (record)
                {
                    var mapped = Map(record);
                    if (mapped is not null) gathered.Add(mapped);
                }
            }

            // When the log holds less than was asked for, say so rather than
            // implying that nothing happened.
            var covers = oldest is null || oldest <= since.LocalDateTime;
            // Events already gathered are still returned with the note; a partial log is reported,
            // not discarded.
            return new SourceResult(Id, gathered, true,
                covers ? null : $"the log only reaches back to {oldest:yyyy-MM-dd HH:mm}");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e)
        {
            // Whatever was gathered before the failure is kept, but the window is reported as not
            // covered.
            return new SourceResult(Id, gathered, false, "the log could not be read: " + e.Message);
        }
    }

    /// <summary>
    /// An unfiltered query reads from the oldest end, so the first record gives the log's earliest
    /// time. Any failure yields null, which counts as covering.
    /// </summary>
    private DateTime? OldestRecordTime()
    {
        try
        {
            using var reader = new EventLogReader(new EventLogQuery(LogName, PathType.LogName));
            using var first = reader.ReadEvent();
            return first?.TimeCreated;
        }
        catch { return null; }
    }

    /// <summary>
    /// Missing or unreadable properties come back as an empty string, never null, so callers can
    /// test Length alone.
    /// </summary>
    protected static string Prop(EventRecord record, int index)
    {
        try { return record.Properties.Count > index ? Convert.ToString(record.Properties[index].Value) ?? "" : ""; }
        catch { return ""; }
    }

    protected static string Ref(EventRecord record, string log)
        => $"{log} · {record.ProviderName} · event {record.Id} · record {record.RecordId}";
}

public sealed class AppCrashSource : EventLogSource
{
    public override string Id => "app-crash";
    protected override string LogName => "Application";
    protected override (string Provider, int Id)[] Events => [("Application Error", 1000), ("Application Hang", 1002)];

    protected override TimelineEvent? Map(EventRecord record)
    {
        var application = Prop(record, 0);           // faulting application
        // Without a faulting application name there is nothing to show, so the record is dropped.
        if (application.Length == 0) return null;

        // Only the two ids in Events reach Map, so anything not 1002 is a crash from 1000.
        var hang = record.Id == 1002;
        return new TimelineEvent(
            record.TimeCreated is { } when ? new DateTimeOffset(when) : DateTimeOffset.MinValue,
            TimelineCategory.AppCrash,
            application,
            $"{(hang ? "stopped responding" : "closed unexpectedly")}{(Prop(record, 1) is { Length: > 0 } version ? " · version " + version : "")}",
            record.ProviderName,
            record.Id,
            Ref(record, LogName),
            EvidenceTag.FromWindows);
    }
}

public sealed class UnexpectedShutdownSource : EventLogSource
{
    public override string Id => "unexpected-shutdown";
    protected override string LogName => "System";

    // 41: rebooted without cleanly shutting down.
    // 6008: the previous shutdown was unexpected.
    protected override (string Provider, int Id)[] Events => [("Microsoft-Windows-Kernel-Power", 41), ("EventLog", 6008)];

    /// <summary>
    /// Every matching record maps; none is dropped, unlike app crashes.
    /// </summary>
    protected override TimelineEvent? Map(EventRecord record) => new(
            record.TimeCreated is { } when ? new DateTimeOffset(when) : DateTimeOffset.MinValue,
            TimelineCategory.UnexpectedShutdown,
            "Windows",
            record.Id == 41 ? "started again without a clean shutdown" : "the previous shutdown was unexpected",
            record.ProviderName,
            record.Id,
            Ref(record, LogName),
            EvidenceTag.FromWindows);
}

/// <summary>
/// What the user themselves did, out of Rain Cleaner's own record of its
/// actions.
/// </summary>
public sealed class HistorySource : ITimelineSource
{
    private readonly RainCleaner.Core.History.ActionHistory _history;

    public HistorySource(RainCleaner.Core.History.ActionHistory history) => _history = history;

    public string Id => "rain-cleaner-history";

    public SourceResult Read(DateTimeOffset since, CancellationToken cancellation)
    {
        // Entries that failed to parse have a null Entry and are skipped rather than failing the
        // whole source.
        var events = _history.Read()
            .Where(r => r.Entry is not null && r.Entry.When >= since)
            .Select(r => new TimelineEvent(
                r.Entry!.When,
                TimelineCategory.RainCleanerAction,
                r.Entry.Kind.ToString(),
                r.Entry.Summary,
                "Rain Cleaner",
                null,
                $"history · {r.File} · line {r.Line}",
                EvidenceTag.Measured))
            .ToList();

        // The history is taken to cover the whole window, so no coverage note is given.
        return new SourceResult(Id, events, HasData: true, null);
    }
}
