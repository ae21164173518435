namespace RainCleaner.Core.History;

/// <summary>One row of evidence, as it is kept: plain text, no localization object.</summary>
public sealed record HistoryEvidence(
    string Label,
    string Value,
    EvidenceLevel Level,
    EvidenceSourceKind Source);

/// <summary>
/// One action, as it is written down.
///
/// <para>
/// A reader checks its <see cref="Schema"/> number. Evidence and text are kept as plain
/// strings rather than objects with localization parameters.
/// </para>
/// </summary>
public sealed class HistoryEntry
{
    /// <summary>Version 1. An entry with a newer number is kept as a record that says so.</summary>
    public const int CurrentSchema = 1;

    /// <summary>
    /// Each new instance gets a fresh Guid; deserializing replaces it with the stored one when the
    /// line has it.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>
    /// Defaults to the current version, so a line without a Schema field is read as version 1.
    /// </summary>
    public int Schema { get; init; } = CurrentSchema;

    /// <summary>When it happened, with the offset.</summary>
    public DateTimeOffset When { get; init; } = DateTimeOffset.Now;

    /// <summary>
    /// Parse requires this field in the line, so a missing Kind never silently becomes the default
    /// member.
    /// </summary>
    public HistoryKind Kind { get; init; }

    /// <summary>
    /// Who did it: the app or the LocalSystem service ("app"/"service").
    /// </summary>
    public string Origin { get; init; } = "";

    public string Summary { get; init; } = "";

    public HistoryOutcome Outcome { get; init; }

    public Reversibility Reversible { get; init; }

    /// <summary>Only when <see cref="Reversible"/> says something is possible: what gets it back.</summary>
    public string? RevertHint { get; init; }

    /// <summary>Values as they were before the action.</summary>
    public Dictionary<string, string> Before { get; init; } = new();

    /// <summary>Values as they were after the action.</summary>
    public Dictionary<string, string> After { get; init; } = new();

    /// <summary>
    /// Note does not fill this; it stays empty unless the entry is built directly.
    /// </summary>
    public List<HistoryEvidence> Evidence { get; init; } = [];

    /// <summary>
    /// Lines already localized by the module that produced them, at the time they were
    /// produced — the same text the user saw.
    /// </summary>
    public List<string> Details { get; init; } = [];

    /// <summary>What a restore needs, including which action this one undoes.</summary>
    public Dictionary<string, string> Undo { get; init; } = new();

    /// <summary>
    /// Details omitted, named by how many; 0 records none held back.
    /// </summary>
    public int DetailsOmitted { get; init; }
}
