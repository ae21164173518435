namespace RainCleaner.Core.Health;

/// <summary>One factor that cost points, with the figure behind it (a percentage, bytes or a count).</summary>
public sealed record HealthIssue(HealthIssueKind Kind, int Points, long Value);
