namespace RainCleaner.Core.Knowledge;

/// <summary>
/// Three risk levels; an unset RiskLevel value equals Safe.
/// </summary>
public enum RiskLevel { Safe, Mild, Considered }
