namespace RainCleaner.Core;

/// <summary>
/// Five step states; an unset StepState value is Waiting.
/// </summary>
public enum StepState { Waiting, Working, Done, Skipped, Failed }
