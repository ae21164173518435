/*
 * Covers the history store that keeps one .jsonl file per month. It checks that appended entries
 * read back newest first, each with its file and line, and that unreadable lines come back with a
 * problem. It also checks that months too far back are removed, that file names use the Gregorian
 * year under any culture, and that the static Note writes to the machine's default history. Each
 * test works in its own temporary folder, which Dispose deletes. The "StandIn" collection keeps
 * these tests from running in parallel with the other tests in that collection.
 */
using System.Globalization;
using RainCleaner.Core.History;

namespace BridaZo.Tests;

[Collection("StandIn")]
public class ActionHistoryTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test starts with an empty folder
    /// of its own.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static HistoryEntry Entry(string when, string summary) =>
        new() { When = DateTimeOffset.Parse(when), Kind = HistoryKind.Clean, Summary = summary };

    [Fact]
    public void Read_gives_appended_entries_newest_first_across_months()
    {
        var history = new ActionHistory(_dir, restrictAccess: false);

        // Append reports success as a bool; only the first call asserts it.
        Assert.True(history.Append(Entry("2025-01-05T10:00:00+00:00", "first")));
        history.Append(Entry("2025-02-01T10:00:00+00:00", "third"));
        // This is 2025-02-01T04:30Z in UTC, yet the test expects it in 2025-01.jsonl, so the month
        // comes from the entry's own offset. It is still earlier than "third" at 10:00Z, so newest
        // first gives third, second, first.
        history.Append(Entry("2025-01-31T23:30:00-05:00", "second"));

        Assert.Equal([("third", "2025-02.jsonl"), ("second", "2025-01.jsonl"), ("first", "2025-01.jsonl")],
            history.Read().Select(r => (r.Entry!.Summary, r.File)));
    }

    [Fact]
    public void Lines_that_are_not_current_entries_come_back_with_their_problem()
    {
        var id = Guid.NewGuid();
        File.WriteAllLines(Path.Combine(_dir, "2025-03.jsonl"), [
            $$"""{"Id":"{{id}}","When":"2025-03-01T00:00:00+00:00","Kind":"Clean"}""",
            "{not json",
            "",
            $$"""{"Id":"{{id}}","When":"2025-03-01T00:00:00+00:00","Kind":"Clean","Schema":2}""",
            """{"When":"2025-03-01T00:00:00+00:00","Kind":"Clean"}"""]);

        var records = new ActionHistory(_dir).Read();

        Assert.Equal(["not a history entry", "written by a newer version (schema 2)", "damaged line", null],
            records.Select(r => r.Problem?.Split(':')[0]));
        Assert.Equal([5, 4, 2, 1], records.Select(r => r.Line));
        Assert.Equal(id, records[3].Entry!.Id);
    }

    [Fact]
    public void Append_drops_months_older_than_twelve_counted_from_the_entry()
    {
        // The months are empty files: two more than twelve months before the new entry, one within
        // range and one in the future.
        foreach (var month in new[] { "2023-12", "2024-01", "2024-02", "2026-06" })
            File.WriteAllText(Path.Combine(_dir, month + ".jsonl"), "");

        // For an entry in 2025-01, 2024-02 is kept while 2024-01 and 2023-12 are removed; the
        // future 2026-06 stays.
        new ActionHistory(_dir).Append(Entry("2025-01-15T00:00:00+00:00", "x"));

        Assert.Equal(["2024-02.jsonl", "2025-01.jsonl", "2026-06.jsonl"], Directory.GetFiles(_dir).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void Month_files_are_named_by_the_Gregorian_year_whatever_the_culture()
    {
        // This file must survive, so retention has to compare Gregorian months too.
        File.WriteAllText(Path.Combine(_dir, "2024-12.jsonl"), "");
        var culture = CultureInfo.CurrentCulture;
        // th-TH uses the Thai Buddhist calendar, where 2025 is 2568, so a name formatted with the
        // current culture would not read 2025-01.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try
        {
            new ActionHistory(_dir, restrictAccess: false).Append(Entry("2025-01-15T00:00:00+00:00", "x"));
        }
        finally
        {
            // Restored in finally so no later test runs under the Thai culture.
            CultureInfo.CurrentCulture = culture;
        }

        Assert.Equal(["2024-12.jsonl", "2025-01.jsonl"], Directory.GetFiles(_dir).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void Note_records_to_the_machine_history_stamped_as_the_undo_in_progress()
    {
        var summary = "test note " + Guid.NewGuid();
        var undone = Guid.NewGuid();
        // Undoing is static state, so it is cleared in finally even when the assertion fails.
        ActionHistory.Undoing = undone;
        try
        {
            // Note writes to ActionHistory.Default, not the temporary folder. The GUID in the
            // summary lets the entry be found among real ones.
            Assert.True(ActionHistory.Note(HistoryKind.DnsChange, summary, ok: false, Reversibility.Partial, "put it back", ["a", "b"],
                undo: new Dictionary<string, string> { ["undoes"] = "other", ["action"] = "dns.revert" }));
        }
        finally
        {
            ActionHistory.Undoing = null;
        }

        var entry = ActionHistory.Default.Read().First(r => r.Entry?.Summary == summary).Entry!;
        // ok: false is expected to come back as HistoryOutcome.Failed.
        Assert.Equal((HistoryOutcome.Failed, Reversibility.Partial, "put it back"), (entry.Outcome, entry.Reversible, entry.RevertHint));
        Assert.Equal(["a", "b"], entry.Details);
        // The caller's "undoes" value is replaced by the id in Undoing, while the other keys stay
        // as given.
        Assert.Equal(new Dictionary<string, string> { ["undoes"] = undone.ToString(), ["action"] = "dns.revert" }, entry.Undo);
    }
}
