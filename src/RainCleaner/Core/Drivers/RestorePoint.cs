namespace RainCleaner.Core.Drivers;

/// <summary>One System Restore point.</summary>
public sealed record RestorePoint(long SequenceNumber, string Description, DateTime Created);
