namespace RainCleaner.Core.History;

/// <summary>
/// The outcome of writing a report: whether it worked, its text, and the leaks it found.
/// </summary>
public sealed record ExportResult(bool Ok, string Text, IReadOnlyList<string> Leaks);
