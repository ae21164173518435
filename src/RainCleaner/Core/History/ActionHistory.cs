using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RainCleaner.Core.History;

/// <summary>
/// One line of history: an entry, or a line that could not be shown as one (a line
/// that would not parse, or an entry written by a newer version) together with why.
/// </summary>
public sealed record HistoryRecord(HistoryEntry? Entry, string File, int Line, string? Problem)
{
    /// <summary>True when the record is an action; false when it is a damaged line.</summary>
    public bool IsReadable => Entry is not null;
}

/// <summary>
/// Where actions are remembered: one JSON-lines file per month, in
/// <c>%ProgramData%\RainCleaner\history</c>.
///
/// <b>Append-only.</b> The method appends a line; there is no method that rewrites,
/// truncates, or sets a line to empty. The app and the LocalSystem service share
/// that folder. The only file this ever deletes is a month older than a year.
/// </summary>
public sealed class ActionHistory
{
    /// <summary>Twelve months, counted from the month of the record.</summary>
    public const int MonthsKept = 12;

    internal static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly string _directory;
    private readonly bool _restrictAccess;

    /// <param name="directory">The folder. Tests pass their own.</param>
    /// <param name="restrictAccess">
    /// Keep an ordinary user from reading or deleting history (LocalSystem and
    /// Administrators only). On by default.
    /// </param>
    public ActionHistory(string directory, bool restrictAccess = true)
    {
        _directory = directory;
        _restrictAccess = restrictAccess;
    }

    /// <summary>The folder: <c>%ProgramData%\RainCleaner\history</c>.</summary>
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RainCleaner", "history");

    /// <summary>
    /// The one instance the app and the service use. Writes to it are ordered across
    /// processes by an exclusive open with share <c>Read</c> — a second exclusive open
    /// fails, so the writer retries rather than interleaving.
    /// </summary>
    public static ActionHistory Default { get; } = new(DefaultDirectory);

    /// <summary>Where the folder is.</summary>
    public string Directory => _directory;

    /// <summary>
    /// Which process is writing the record, so a reader can tell which component did it.
    /// </summary>
    public static string Origin { get; set; } = "app";

    /// <summary>
    /// Names the action being undone, for its duration. It travels with the async flow,
    /// so a task that resumes on another thread still sees it.
    /// </summary>
    private static readonly AsyncLocal<Guid?> _undoing = new();

    /// <summary>Names the action being undone, for its duration; routine lines read it.</summary>
    public static Guid? Undoing { get => _undoing.Value; set => _undoing.Value = value; }

    /// <summary>
    /// Appends one entry as a line to its month's file, retrying while another writer
    /// holds the file, then ages out old months. Returns false when it could not be written.
    /// </summary>
    public bool Append(HistoryEntry entry)
    {
        try
        {
            EnsureDirectory();
            // Ended with a bare "\n"; Read splits on '\n' and strips a trailing '\r', so either
            // ending reads back. The serializer escapes newlines inside strings, so one entry is
            // always one line.
            var line = JsonSerializer.Serialize(entry, Json) + "\n";
            var bytes = Encoding.UTF8.GetBytes(line);
            // The month comes from the entry's own When, in its own offset, not from the current
            // clock.
            var path = FileFor(entry.When);

            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // Share Read lets readers in but makes a second writer's open throw
                    // IOException, which is what keeps writers from interleaving across processes.
                    using var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                    // OpenOrCreate starts at offset 0; without this seek the line would overwrite
                    // the start of the file instead of being appended.
                    stream.Seek(0, SeekOrigin.End);
                    stream.Write(bytes, 0, bytes.Length);
                    break;
                }
                catch (IOException) when (attempt < 200)
                {
                    // Waits 10 to 24 ms, jittered so colliding writers do not retry in step. After
                    // 200 retries, roughly two to five seconds, the IOException passes the filter
                    // and Append returns false.
                    Thread.Sleep(10 + Random.Shared.Next(15));
                }
            }

            // Runs only after a successful write. If enumerating the folder throws here, Append
            // returns false although the line is already on disk.
            Prune(entry.When);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Records an entry to the machine default history, stamping it as the undo of the
    /// action named by <see cref="Undoing"/>.
    /// </summary>
    public static bool Record(HistoryEntry entry)
    {
        // Overwrites any "undoes" value the caller put in Undo.
        if (Undoing is { } id)
        {
            entry.Undo["undoes"] = id.ToString();
        }

        return Default.Append(entry);
    }

    /// <summary>
    /// Builds an entry from the given parts, copies the before, after and undo values
    /// into it, and records it with <see cref="Record"/>.
    /// </summary>
    public static bool Note(
        HistoryKind kind,
        string summary,
        bool ok,
        Reversibility reversible,
        string? revertHint = null,
        IEnumerable<string>? details = null,
        IDictionary<string, string>? before = null,
        IDictionary<string, string>? after = null,
        IDictionary<string, string>? undo = null)
    {
        var entry = new HistoryEntry
        {
            Kind = kind,
            Origin = Origin,
            Summary = summary,
            Outcome = ok ? HistoryOutcome.Ok : HistoryOutcome.Failed,
            Reversible = reversible,
            RevertHint = revertHint,
            Details = details?.ToList() ?? new List<string>()
        };

        if (before is not null)
            foreach (var (key, value) in before) entry.Before[key] = value;
        if (after is not null)
            foreach (var (key, value) in after) entry.After[key] = value;
        if (undo is not null)
            foreach (var (key, value) in undo) entry.Undo[key] = value;

        return Record(entry);
    }

    /// <summary>
    /// Every readable month, newest first, each month's lines newest first, with the
    /// lines that would not parse as <see cref="HistoryRecord"/>s of their own.
    /// </summary>
    public IReadOnlyList<HistoryRecord> Read()
    {
        var records = new List<HistoryRecord>();
        if (!System.IO.Directory.Exists(_directory)) return records;

        foreach (var path in System.IO.Directory.EnumerateFiles(_directory, "????-??.jsonl")
                                   .OrderBy(f => f, StringComparer.Ordinal))
        {
            string[] lines;
            try
            {
                // Shares with the writer, which may be appending at the same time.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                lines = reader.ReadToEnd().Split('\n');
            }
            catch (Exception ex)
            {
                // Recorded with position 0, so an unreadable month still shows up instead of
                // vanishing.
                records.Add(new HistoryRecord(null, Path.GetFileName(path), 0, "file could not be read: " + ex.Message));
                continue;
            }

            for (int n = 0; n < lines.Length; n++)
            {
                // Blank lines are skipped but still counted, so the number kept is the physical
                // line in the file.
                var text = lines[n].TrimEnd('\r');
                if (text.Length > 0)
                    records.Add(Parse(text, Path.GetFileName(path), n + 1));
            }
        }

        // Files were read oldest month first and lines top to bottom. Reversing the whole list
        // gives newest month first, newest line first.
        records.Reverse();
        return records;
    }

    /// <summary>
    /// A validated read. Only an object with the fields every entry has
    /// (<c>Id</c>, <c>When</c>, <c>Kind</c>) counts as an entry; an entry from a newer
    /// schema and a damaged line come back as records that say what is wrong.
    /// </summary>
    internal static HistoryRecord Parse(string text, string file, int line)
    {
        try
        {
            HistoryEntry? entry;
            using (var doc = JsonDocument.Parse(text))
            {
                var root = doc.RootElement;
                // Checked before deserializing because HistoryEntry's defaults would fill a
                // missing Id with a fresh Guid and a missing When with the current time, making a
                // fragment look like a real entry.
                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("Id", out _)
                    || !root.TryGetProperty("When", out _)
                    || !root.TryGetProperty("Kind", out _))
                    return new HistoryRecord(null, file, line, "not a history entry");
            }
            entry = JsonSerializer.Deserialize<HistoryEntry>(text, Json);
            if (entry is null)
                return new HistoryRecord(null, file, line, "not a history entry");
            // A line with no Schema field reads as CurrentSchema.
            if (entry.Schema > HistoryEntry.CurrentSchema)
                return new HistoryRecord(null, file, line, $"written by a newer version (schema {entry.Schema})");
            return new HistoryRecord(entry, file, line, null);
        }
        catch (JsonException ex)
        {
            return new HistoryRecord(null, file, line, "damaged line: " + ex.Message);
        }
        catch (Exception ex)
        {
            return new HistoryRecord(null, file, line, "damaged line: " + ex.Message);
        }
    }

    private string FileFor(DateTimeOffset when) => Path.Combine(_directory, string.Create(CultureInfo.InvariantCulture, $"{when:yyyy-MM}.jsonl"));

    private void EnsureDirectory()
    {
        // An existing folder is used as it is; its access rules are never checked or reset.
        if (System.IO.Directory.Exists(_directory)) return;

        if (!_restrictAccess || !OperatingSystem.IsWindows())
        {
            System.IO.Directory.CreateDirectory(_directory);
            return;
        }

        // Protected with no inherited rules, so permissions from the parent folder do not reach
        // ordinary users. Both rules inherit to files and subfolders created inside.
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        // Only the history folder itself gets the restricted rules; its parent is created with
        // whatever it inherits.
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(_directory)!);
        new DirectoryInfo(_directory).Create(security);
    }

    /// <summary>
    /// Ages out what fell away. Called after every append; deletes every month file
    /// older than the kept window.
    /// </summary>
    private void Prune(DateTimeOffset when)
    {
        // The window is counted from the appended entry's month, not from today. 1 - 12 = -11: for
        // an entry in month 5, the cutoff is month 6 of the year before. That month through month
        // 5 are kept, twelve files, and anything earlier goes.
        var cutoff = Path.GetFileName(FileFor(when.AddMonths(1 - MonthsKept)));
        foreach (var path in System.IO.Directory.EnumerateFiles(_directory, "????-??.jsonl"))
        {
            // Ordinal comparison orders these names by time because the year has four digits and
            // the month is zero-padded.
            if (string.CompareOrdinal(Path.GetFileName(path), cutoff) < 0)
            {
                // A file that cannot be deleted now is tried again on the next append.
                try { File.Delete(path); } catch { }
            }
        }
    }
}
