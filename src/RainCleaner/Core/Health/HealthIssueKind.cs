using RainCleaner.Core;

namespace RainCleaner.Core.Health;

/// <summary>The kinds of issue the Health tab reports.</summary>
public enum HealthIssueKind
{
    /// <summary>The system drive is almost full.</summary>
    DiskFull,
    /// <summary>There is much to clean up.</summary>
    Cleanable,
    /// <summary>Drivers need updating.</summary>
    DriverUpdates,
    /// <summary>There are devices without drivers.</summary>
    DevicesWithoutDriver,
    /// <summary>Too much runs at startup.</summary>
    StartupLoad,
    /// <summary>Some protection is off.</summary>
    ProtectionOff,
    /// <summary>Something is wrong with the drive.</summary>
    DriveHealth,
}
