namespace RainCleaner.Core.Knowledge;

/// <summary>
/// One explained topic: what it is, why it is there, what it costs, and what to
/// be careful with.
/// </summary>
public sealed class KnowledgeEntry
{
    /// <summary>Stable identifier, e.g. <c>panel.super_resolution</c>.</summary>
    public string Id { get; init; } = "";

    /// <summary>Heading shown to the user.</summary>
    public string Title { get; init; } = "";

    /// <summary>What the thing is.</summary>
    public string What { get; init; } = "";

    /// <summary>Why it exists.</summary>
    public string Why { get; init; } = "";

    /// <summary>What removing it actually loses.</summary>
    public string Cost { get; init; } = "";

    /// <summary>What to be careful with.</summary>
    public string Caution { get; init; } = "";

    /// <summary>How risky acting on it is.</summary>
    public RiskLevel Risk { get; init; }
}
