namespace RainCleaner.Core.Drivers;

/// <summary>One driver Windows has installed for a device.</summary>
public sealed class InstalledDriver
{
    /// <summary>Classes of devices a person uses directly: an old driver there is worth a look.</summary>
    private static readonly HashSet<string> DirectUse = new(StringComparer.OrdinalIgnoreCase)
    { "DISPLAY", "MEDIA", "NET", "BLUETOOTH", "CAMERA", "IMAGE", "PRINTER", "KEYBOARD", "MOUSE", "HIDCLASS", "MONITOR", "AUDIOENDPOINT" };

    /// <summary>Age from which a driver of a directly used device is worth a look.</summary>
    public const int ReviewAgeYears = 3;

    public string DeviceName { get; init; } = "";
    /// <summary>The device instance id (PCI\VEN_10DE&amp;DEV_…).</summary>
    public string DeviceId { get; init; } = "";
    public string Manufacturer { get; init; } = "";
    /// <summary>The device class in upper case ("DISPLAY", "NET"…).</summary>
    public string DeviceClass { get; init; } = "";
    public string Version { get; init; } = "";
    public DateTime? Date { get; init; }
    public bool IsSigned { get; init; }

    /// <summary>Whole years since the driver's date; null when it has none.</summary>
    public int? AgeInYears => Date is { } d ? (int)((DateTime.Now - d).TotalDays / 365.25) : null;

    /// <summary>
    /// An old driver of a device used directly. Microsoft's placeholder date on the drivers built
    /// into Windows (2009 and before) is not a real age, so those are not flagged.
    /// </summary>
    public bool WorthReviewing => AgeInYears >= ReviewAgeYears && DirectUse.Contains(DeviceClass)
        && !(Date!.Value.Year <= 2009 && Manufacturer.Contains("Microsoft", StringComparison.OrdinalIgnoreCase));
}
