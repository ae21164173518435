namespace RainCleaner.Core.Hardware;

/// <summary>
/// Group and Name must be set at creation; every other property is optional.
/// </summary>
public sealed class Part
{
    public required string Group { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Empty rather than null by default, so it can be shown without a null check.
    /// </summary>
    public string Detail { get; init; } = "";
    public string? Reading { get; init; }
    public string? NoteKey { get; init; }
    public bool IsWarning { get; init; }
    /// <summary>The reading's evidence label.</summary>
    public EvidenceTag? Evidence { get; init; }
}

/// <summary>
/// A summary of a disk's reliability, gathered from its SMART readings.
/// </summary>
public sealed record DiskReliability(
    int? TemperatureC,
    int? WearPercent,
    long? PowerOnHours,
    long? ReadErrorsTotal,
    long? WriteErrorsTotal)
{
    /// <summary>Nothing could be learned about the disk on this machine.</summary>
    public bool IsEmpty => TemperatureC is null && WearPercent is null && PowerOnHours is null
        && ReadErrorsTotal is null && WriteErrorsTotal is null;
}
