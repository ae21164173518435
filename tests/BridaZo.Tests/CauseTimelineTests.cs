/*
 * Tests CauseTimeline. Build reads every timeline source since a given time and returns the
 * events, the sources with no data, groups of repeated events, and neighbours, meaning an action
 * shortly before a crash. Group and Neighbours are also tested directly. Events are built around
 * the fixed instant T0, and action history goes to a temporary folder that Dispose deletes.
 */
using RainCleaner.Core;
using RainCleaner.Core.Doctor;
using RainCleaner.Core.History;

namespace BridaZo.Tests;

[Collection("StandIn")]
public class CauseTimelineTests : IDisposable
{
    private static readonly DateTimeOffset T0 = new(2025, 3, 10, 12, 0, 0, TimeSpan.Zero);
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Returns its fixed events whatever the since time; HasData false is how a source reports that
    /// it had nothing to read.
    /// </summary>
    private sealed record Fake(string Id, bool HasData, TimelineEvent[] Events) : ITimelineSource
    {
        public SourceResult Read(DateTimeOffset since, CancellationToken cancellation) => new(Id, Events, HasData);
    }

    /// <summary>
    /// The default detail has a version after " · "; the neighbour sentence keeps only the part
    /// before it.
    /// </summary>
    private static TimelineEvent E(TimelineCategory category, string subject, DateTimeOffset when, string detail = "closed unexpectedly · version 1.2") =>
        new(when, category, subject, detail, "test", null, "ref", EvidenceTag.Measured);

    private static TimelineEvent Crash(string subject, DateTimeOffset when) => E(TimelineCategory.AppCrash, subject, when);

    private static TimelineEvent Action(DateTimeOffset when) => E(TimelineCategory.RainCleanerAction, "Clean", when, "cleaned");

    [Fact]
    public void The_event_log_sources_read_crashes_and_unexpected_shutdowns_from_windows()
    {
        new StandInMachine().Enter();
        try
        {
            var report = new CauseTimeline([new AppCrashSource(), new UnexpectedShutdownSource()])
                .Build(new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero));

            Assert.Equal([("game.exe", "closed unexpectedly · version 1.4.2.0"), ("Windows", "started again without a clean shutdown"),
                          ("Windows", "the previous shutdown was unexpected"), ("photoeditor.exe", "stopped responding · version 3.2.0.0")],
                report.Events.Select(e => (e.Subject, e.Detail)));
            // The four events fall into three groups. Sorting the counts keeps the check
            // independent of group order.
            Assert.Equal([2, 1, 1], report.Groups.Select(g => g.Count).OrderDescending());
            Assert.Empty(report.Missing);
        }
        finally { StandInMachine.Leave(); }
    }

    [Fact]
    public void Build_reads_every_source_and_names_the_action_before_a_crash()
    {
        var history = new ActionHistory(_dir, restrictAccess: false);
        history.Append(new HistoryEntry { When = T0, Kind = HistoryKind.Clean, Summary = "cleaned temp files" });
        var timeline = new CauseTimeline([
            new Fake("app-crash", true, [Crash("old.exe", T0.AddDays(-30)), Crash("game.exe", T0.AddMinutes(20))]),
            new Fake("unexpected-shutdown", false, []),
            new HistorySource(history)]);

        // Since is a day before T0, which drops the crash 30 days back and leaves the history
        // action at T0 and the game.exe crash 20 minutes later.
        var report = timeline.Build(T0.AddDays(-1));

        Assert.Equal([T0, T0.AddMinutes(20)], report.Events.Select(e => e.When));
        // A source reporting no data is listed as missing even though it gave no events.
        Assert.Equal("unexpected-shutdown", Assert.Single(report.Missing).SourceId);
        Assert.Equal("game.exe", Assert.Single(report.Groups).Subject);
        // The sentence uses the detail up to " · ", the gap "20 min" and the action as "Rain
        // Cleaner: " plus its summary, then the disclaimer.
        Assert.Equal("game.exe closed unexpectedly happened 20 min after Rain Cleaner: cleaned temp files. " + CauseTimeline.Disclaimer,
            Assert.Single(report.Neighbours).Sentence);
    }

    [Fact]
    public void Group_joins_repeats_up_to_seven_days_apart_and_never_actions()
    {
        // game.exe at T0 and GAME.EXE at T0+7 days join despite case and the actions between them.
        // The crash at 14 days plus one tick is more than seven days after the day-7 crash, so it
        // starts a new group. Groups come newest first: that crash alone, the shutdown on day 9,
        // then the pair.
        var groups = CauseTimeline.Group([
            Crash("game.exe", T0), Action(T0.AddDays(1)), Action(T0.AddDays(2)), Crash("GAME.EXE", T0.AddDays(7)),
            E(TimelineCategory.UnexpectedShutdown, "Windows", T0.AddDays(9)), Crash("game.exe", T0.AddDays(14).AddTicks(1))]);

        Assert.Equal([(TimelineCategory.AppCrash, 1), (TimelineCategory.UnexpectedShutdown, 1), (TimelineCategory.AppCrash, 2)],
            groups.Select(g => (g.Category, g.Count)));
    }

    /// <summary>
    /// 0 and 20 seconds both read "1 min", 90 minutes reads "1 h", and 2 h 59 min reads "2 h".
    /// Exactly 48 hours reads "2 days", and one second more finds no neighbour.
    /// </summary>
    [Theory]
    [InlineData(0, "1 min")]
    [InlineData(20, "1 min")]
    [InlineData(90 * 60, "1 h")]
    [InlineData(3 * 3600 - 60, "2 h")]
    [InlineData(48 * 3600, "2 days")]
    [InlineData(48 * 3600 + 1, null)]
    public void Neighbours_take_an_action_up_to_48_hours_before(int gapSeconds, string? gap)
    {
        var crash = Crash("game.exe", T0.AddSeconds(gapSeconds));

        var found = CauseTimeline.Neighbours([Action(T0), crash]).SingleOrDefault();

        // Cuts out the gap text between " happened " and " after ".
        Assert.Equal(gap, found is null ? null : found.Sentence.Split(" happened ")[1].Split(" after ")[0]);
    }

    [Fact]
    public void Neighbours_pick_the_nearest_earlier_action()
    {
        var near = Action(T0.AddHours(-1));

        // Of the actions at -10 h and -1 h, the one an hour before is nearest; the action a minute
        // after the crash is never chosen.
        var found = Assert.Single(CauseTimeline.Neighbours([Action(T0.AddHours(-10)), near, Crash("game.exe", T0), Action(T0.AddMinutes(1))]));

        Assert.Same(near, found.Earlier);
    }
}
