using System.Management;

namespace RainCleaner.Core.Drivers;

/// <summary>The drivers installed on this PC, read from WMI's signed-driver list.</summary>
public static class DriverInventory
{
    /// <summary>
    /// One row per device with a driver, sorted by class and name. A failed query gives an empty
    /// list; cancellation is checked between rows.
    /// </summary>
    public static IReadOnlyList<InstalledDriver> Read(CancellationToken cancellation = default)
    {
        var list = new List<InstalledDriver>();
        try
        {
            using var search = new ManagementObjectSearcher(
                "SELECT DeviceName, DeviceID, Manufacturer, DriverProviderName, DeviceClass, DriverVersion, DriverDate, IsSigned FROM Win32_PnPSignedDriver");
            foreach (ManagementBaseObject o in search.Get())
            {
                cancellation.ThrowIfCancellationRequested();
                var id = o["DeviceID"] as string ?? "";
                if (id.Length == 0) continue;
                var maker = o["Manufacturer"] as string;
                list.Add(new InstalledDriver
                {
                    DeviceName = o["DeviceName"] as string ?? "",
                    DeviceId = id,
                    Manufacturer = string.IsNullOrWhiteSpace(maker) ? o["DriverProviderName"] as string ?? "" : maker,
                    DeviceClass = (o["DeviceClass"] as string ?? "").ToUpperInvariant(),
                    Version = o["DriverVersion"] as string ?? "",
                    Date = o["DriverDate"] is string { Length: >= 8 } d && DateTime.TryParseExact(d[..8], "yyyyMMdd",
                        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date) ? date : null,
                    IsSigned = o["IsSigned"] is true,
                });
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { }
        return list.OrderBy(d => d.DeviceClass).ThenBy(d => d.DeviceName).ToList();
    }
}
