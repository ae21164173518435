namespace RainCleaner.Core.Scheduling;

/// <summary>
/// Four cadences; an unset ScheduleCadence value is Off, meaning no schedule.
/// </summary>
public enum ScheduleCadence { Off, Daily, Weekly, Monthly }
