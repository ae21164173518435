namespace RainCleaner.Core.Scanning;

/// <summary>What is known about the machine before a scan: its kind, its memory, and whether only advice may be given.</summary>
public sealed record MachineProfile(MachineKind Kind, long TotalMemoryBytes, bool AdviseOnly = false);
