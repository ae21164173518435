namespace RainCleaner.Core.Doctor;

/// <summary>Where a unit of the fault timeline came from.</summary>
public enum TimelineCategory
{
    /// <summary>A program crashed.</summary>
    AppCrash,

    /// <summary>The machine restarted without an orderly shutdown.</summary>
    UnexpectedShutdown,

    /// <summary>What RainCleaner itself did: cleaned up, changed DNS.</summary>
    RainCleanerAction,
}
