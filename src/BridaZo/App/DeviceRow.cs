/*
 * Turns one InstalledDriver into the fixed texts a device-list row and its details pane display.
 * The constructor computes every text once from the driver, replacing blank fields with
 * placeholders, while Why reads the driver's review flag each time it is asked.
 */
using RainCleaner.Core.Drivers;

namespace BridaZo.App;

/// <summary>One installed driver as a row in the device list, with the texts the row and its details show.</summary>
public sealed class DeviceRow
{
    /// <summary>
    /// Blank or whitespace-only fields become placeholders, so the row never shows empty text; the
    /// original driver stays available through Source.
    /// </summary>
    public DeviceRow(InstalledDriver d)
    {
        Source = d;
        Name = string.IsNullOrWhiteSpace(d.DeviceName) ? "(unnamed device)" : d.DeviceName;
        Vendor = string.IsNullOrWhiteSpace(d.Manufacturer) ? "—" : d.Manufacturer;
        Category = string.IsNullOrWhiteSpace(d.DeviceClass) ? "Other" : d.DeviceClass;
        Version = string.IsNullOrWhiteSpace(d.Version) ? "—" : d.Version;
        DateText = d.Date is { } date ? date.ToString("yyyy-MM-dd") : "—";
        // Singular only for exactly one: 1 gives "1 year", 0 or 3 give "0 years" and "3 years"; no
        // age gives a dash.
        AgeText = d.AgeInYears is { } years ? years + (years == 1 ? " year" : " years") : "—";
        SignedText = d.IsSigned ? "Signed" : "Unsigned";
        Status = d.WorthReviewing ? "Worth a look" : "Looks fine";
    }

    public InstalledDriver Source { get; }
    public string Name { get; }
    public string Vendor { get; }
    public string Category { get; }
    public string Version { get; }
    public string DateText { get; }
    public string AgeText { get; }
    public string SignedText { get; }
    public string Status { get; }

    /// <summary>Explains the old placeholder date Microsoft gives the drivers built into Windows.</summary>
    public string DateNote =>
        Source.Date is { } date && date.Year <= 2009 && Vendor.Contains("Microsoft", StringComparison.OrdinalIgnoreCase)
            ? "This is Microsoft's compatibility date for the driver built into Windows — not its real age."
            : "";

    /// <summary>
    /// Uses AgeText, so a reviewed driver with no known age reads "This driver is — old".
    /// </summary>
    public string Why => Source.WorthReviewing
        ? "This driver is " + AgeText + " old and belongs to a device you use directly. Age alone is not a problem — check whether the manufacturer or Windows Update offers a newer, compatible version before changing anything."
        : "Nothing suggests this driver needs attention. A stable driver is the right driver until there is a reason to change it.";
}
