using RainCleaner.Core.History;

namespace RainCleaner.Core.Doctor;

/// <summary>Everything seen by one source, or the reason it could not be read.</summary>
public sealed record SourceResult(
    string SourceId,
    IReadOnlyList<TimelineEvent> Events,
    bool HasData,
    string? Problem = null);

/// <summary>Repeats of the same category and subject, kept together as one row.</summary>
public sealed record TimelineGroup(
    TimelineCategory Category,
    string Subject,
    IReadOnlyList<TimelineEvent> Events)
{
    /// <summary>
    /// First and Last assume Events is non-empty and in time order; Group only builds groups that
    /// way.
    /// </summary>
    public DateTimeOffset First => Events[0].When;

    public DateTimeOffset Last => Events[^1].When;

    public int Count => Events.Count;
}

/// <summary>A problem and the nearest Rain Cleaner action before it.</summary>
public sealed record TimeNeighbour(TimelineEvent Problem, TimelineEvent Earlier, TimeSpan Gap)
{
    /// <summary>
    /// The sentence the user reads. The wording and the disclaimer are fixed here,
    /// so no caller can drop it.
    /// </summary>
    public string Sentence =>
        $"{Describe(Problem)} happened {Format(Gap)} after {Describe(Earlier)}. {CauseTimeline.Disclaimer}";

    private static string Describe(TimelineEvent e) => e.Category switch
    {
        TimelineCategory.AppCrash => $"{e.Subject} {e.Detail.Split(" · ")[0]}",
        TimelineCategory.UnexpectedShutdown => "an unexpected shutdown",
        _ => "Rain Cleaner: " + e.Detail,
    };

    /// <summary>
    /// Gaps under 90 minutes are shown in minutes, never below 1, so a 20-second gap reads "1 min".
    /// Hours and days are truncated: 2 h 59 min reads "2 h".
    /// </summary>
    private static string Format(TimeSpan gap) => gap.TotalMinutes < 90
        ? $"{Math.Max(1, (int)gap.TotalMinutes)} min"
        : gap.TotalHours < 48
            ? $"{(int)gap.TotalHours} h"
            : $"{(int)gap.TotalDays} days";
}

/// <summary>Everything read since a point in time, ready for a face to render.</summary>
public sealed class TimelineReport
{
    public required IReadOnlyList<TimelineEvent> Events { get; init; }
    public required IReadOnlyList<TimelineGroup> Groups { get; init; }
    public required IReadOnlyList<TimeNeighbour> Neighbours { get; init; }

    /// <summary>The explicit inventory: every source and whether it had anything.</summary>
    public required IReadOnlyList<SourceResult> Sources { get; init; }

    public IEnumerable<SourceResult> Missing => Sources.Where(s => !s.HasData);
}

/// <summary>
/// The Crash Doctor's first screen: read the chain off its sources, then order it.
///
/// The sources are an inventory - the report says which ones were read and which
/// returned nothing - the events keep every word they were given, and the only thing
/// said about a neighbour is that it happened before. Timing never becomes cause.
/// </summary>
public sealed class CauseTimeline
{
    /// <summary>How far before a problem a Rain Cleaner action is still named as its neighbour.</summary>
    public static readonly TimeSpan NeighbourWindow = TimeSpan.FromHours(48);

    /// <summary>
    /// Repeats of the same process this far apart stay one group. A user ignoring a
    /// recurring crash for months is an answer, not a hundred rows on a timeline.
    /// </summary>
    public static readonly TimeSpan GroupWindow = TimeSpan.FromDays(7);

    public const string Disclaimer = "Timing alone does not show that one led to the other.";

    private readonly IReadOnlyList<ITimelineSource> _sources;

    public CauseTimeline(IEnumerable<ITimelineSource> sources) => _sources = sources.ToList();

    /// <summary>Every source, with the history read from the default log.</summary>
    public static CauseTimeline ForThisMachine() => new(new ITimelineSource[]
    {
        new AppCrashSource(),
        new UnexpectedShutdownSource(),
        new HistorySource(ActionHistory.Default),
    });

    public TimelineReport Build(DateTimeOffset since, CancellationToken cancellation = default)
    {
        var sources = _sources.Select(s => s.Read(since, cancellation)).ToList();
        var events = sources
            .SelectMany(r => r.Events)
            .Where(e => e.When >= since)
            .OrderBy(e => e.When)
            .ToList();

        return new TimelineReport
        {
            Events = events,
            Groups = Group(events),
            Neighbours = Neighbours(events),
            Sources = sources,
        };
    }

    /// <summary>
    /// Runs of the same category and subject, split where the gap exceeds the group
    /// window. Rain Cleaner actions are never grouped.
    /// </summary>
    internal static IReadOnlyList<TimelineGroup> Group(IReadOnlyList<TimelineEvent> events)
    {
        var groups = new List<TimelineGroup>();
        foreach (var run in events
            .Where(e => e.Category != TimelineCategory.RainCleanerAction)
            .GroupBy(e => (e.Category, Subject: e.Subject.ToLowerInvariant())))
        {
            var current = new List<TimelineEvent>();
            foreach (var item in run.OrderBy(e => e.When))
            {
                // The split happens only when the gap is strictly greater than the window. Crashes
                // on days 1, 8 and 16 give two groups: days 1 and 8 are exactly 7 days apart and
                // stay together, and day 16 is 8 days later.
                if (current.Count > 0 && item.When - current[^1].When > GroupWindow)
                {
                    groups.Add(new TimelineGroup(current[0].Category, current[0].Subject, current));
                    // A new list is started rather than clearing the old one, because the group
                    // just added keeps a reference to it.
                    current = [];
                }
                current.Add(item);
            }
            if (current.Count > 0)
                groups.Add(new TimelineGroup(current[0].Category, current[0].Subject, current));
        }
        // The group with the most recent event comes first.
        return groups.OrderByDescending(g => g.Last).ToList();
    }

    /// <summary>
    /// The nearest Rain Cleaner action before each non-RC event, if any is close enough.
    /// Ordering and proximity only - there is no confidence score, because a score is a
    /// way of implying a diagnosis the engine has not made.
    /// </summary>
    internal static IReadOnlyList<TimeNeighbour> Neighbours(IReadOnlyList<TimelineEvent> events)
    {
        var actions = events.Where(e => e.Category == TimelineCategory.RainCleanerAction).ToList();
        var neighbours = new List<TimeNeighbour>();
        foreach (var problem in events.Where(e => e.Category != TimelineCategory.RainCleanerAction))
        {
            // An action at the same instant still counts, and a gap of exactly 48 h is still
            // inside the window. Each problem gets at most one neighbour, but one action may be
            // the neighbour of many problems.
            var earlier = actions
                .Where(a => a.When <= problem.When && problem.When - a.When <= NeighbourWindow)
                .OrderByDescending(a => a.When)
                .FirstOrDefault();
            if (earlier is not null)
                neighbours.Add(new TimeNeighbour(problem, earlier, problem.When - earlier.When));
        }
        return neighbours;
    }
}
