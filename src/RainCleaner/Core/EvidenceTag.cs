namespace RainCleaner.Core;

/// <summary>The label on a figure: how firmly it is backed and where it came from.</summary>
public sealed record EvidenceTag(EvidenceLevel Level, EvidenceSourceKind Source)
{
    /// <summary>Measured by Rain Cleaner itself.</summary>
    public static EvidenceTag Measured { get; } = new(EvidenceLevel.Direct, EvidenceSourceKind.RainCleanerMeasurement);

    /// <summary>Reported by a Windows API.</summary>
    public static EvidenceTag FromWindows { get; } = new(EvidenceLevel.Direct, EvidenceSourceKind.WindowsApi);

    /// <summary>Reported by the device, its driver or its firmware.</summary>
    public static EvidenceTag FromDevice { get; } = new(EvidenceLevel.Direct, EvidenceSourceKind.DriverOrFirmware);

    /// <summary>No figure is claimed.</summary>
    public static EvidenceTag None { get; } = new(EvidenceLevel.NoData, EvidenceSourceKind.RainCleanerMeasurement);

    /// <summary>A recommendation, not a measurement.</summary>
    public static EvidenceTag Advice { get; } = new(EvidenceLevel.Recommendation, EvidenceSourceKind.RainCleanerMeasurement);

    /// <summary>Worked out from what <paramref name="source"/> reported, not read directly.</summary>
    public static EvidenceTag Estimated(EvidenceSourceKind source) => new(EvidenceLevel.Inferred, source);
}
