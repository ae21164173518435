/*
 * Gathers a snapshot of the machine's firmware into one FirmwareReport through a single call to
 * Firmware.Read. It takes the BIOS maker, version and date from WMI, and the boot mode from the
 * registry or, failing that, from GetFirmwareType. It then adds the Secure Boot state, the signed
 * drivers of the FIRMWARE device class, the values under the FirmwareResources registry key, and
 * the maker's firmware page. Each source sits in its own try/catch that swallows errors, so a
 * source that fails leaves its fields at their defaults and the later steps still run.
 */
using System.Management;
using Microsoft.Win32;

namespace BridaZo.App.Tools;

public sealed record FirmwareResource(string Name, string Provider, string Version, string Date);

public sealed class FirmwareReport
{
    public string Schema { get; set; } = "bridazo.firmware/1";
    public string Generated { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string Version { get; set; } = "";
    public string Date { get; set; } = "";
    /// <summary>
    /// This text is also a sentinel: the check before the GetFirmwareType fallback compares against
    /// it, so change both together.
    /// </summary>
    public string Mode { get; set; } = "Cannot be determined";
    public Tri SecureBoot { get; set; }
    public List<FirmwareResource> Resources { get; set; } = [];
    /// <summary>
    /// Keys are the registry subkey name and the value name joined by " / ".
    /// </summary>
    public Dictionary<string, string> UpdateHistory { get; set; } = [];
    public string OemPage { get; set; } = "";
    public string OemPageUrl { get; set; } = "";
}

/// <summary>What the machine's firmware is and has been — the BIOS version and date, how it boots, whether Secure Boot
/// is on, which firmware resources Windows can install updates to, what it last did about each, and where the maker
/// keeps firmware.</summary>
public static class Firmware
{
    /// <summary>
    /// Boot-mode fallback, asked only when the registry gave no usable value; its result is mapped
    /// the same way, 1 to Legacy BIOS and 2 to UEFI.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool GetFirmwareType(out uint type);

    public static FirmwareReport Read()
    {
        var r = new FirmwareReport { Generated = DateTime.UtcNow.ToString("o") };

        try
        {
            using var s = new ManagementObjectSearcher("SELECT Manufacturer,SMBIOSBIOSVersion,ReleaseDate FROM Win32_BIOS");
            foreach (ManagementObject o in s.Get())
            {
                r.Manufacturer = (o["Manufacturer"] as string ?? "").Trim();
                r.Version = (o["SMBIOSBIOSVersion"] as string ?? "").Trim();
                var d = o["ReleaseDate"] as string;
                // A null date fails this test; a conversion error leaves Date empty.
                if (d?.Length >= 8)
                    try { r.Date = ManagementDateTimeConverter.ToDateTime(d).ToString("yyyy-MM-dd"); }
                    catch { }
                // Only the first BIOS instance returned is used.
                break;
            }
        }
        catch { }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control");
            // Only an integer value of 1 or 2 changes Mode; anything else keeps the sentinel,
            // which lets the fallback run.
            if (key?.GetValue("PEFirmwareType") is int t)
                r.Mode = t == 2 ? "UEFI" : t == 1 ? "Legacy BIOS" : r.Mode;
        }
        catch { }
        if (r.Mode == "Cannot be determined")
            try
            {
                if (GetFirmwareType(out var t))
                    r.Mode = t == 2 ? "UEFI" : t == 1 ? "Legacy BIOS" : r.Mode;
            }
            catch { }

        r.SecureBoot = SecurityAudit.ReadSystem().SecureBoot;

        // Firmware "drivers": things Windows can update through the firmware update mechanism.
        try
        {
            using var s = new ManagementObjectSearcher("SELECT DeviceName,DriverProviderName,DriverVersion,DriverDate FROM Win32_PnPSignedDriver WHERE DeviceClass='FIRMWARE'");
            foreach (ManagementObject o in s.Get())
            {
                var d = o["DriverDate"] as string;
                // The first eight characters are read as yyyyMMdd, so "20230415000000.000000+000"
                // becomes "2023-04-15".
                var date = d?.Length >= 8 ? $"{d[..4]}-{d.Substring(4, 2)}-{d.Substring(6, 2)}" : "";
                r.Resources.Add(new FirmwareResource(o["DeviceName"] as string ?? "Firmware", o["DriverProviderName"] as string ?? "",
                    o["DriverVersion"] as string ?? "", date));
            }
        }
        catch { }

        // Update history: a policy plus the last attempt per resource, from the FirmwareResources registry area.
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\FirmwareResources");
            if (root != null)
                foreach (var id in root.GetSubKeyNames())
                {
                    using var k = root.OpenSubKey(id);
                    if (k == null) continue;
                    foreach (var v in new[] { "Policy", "Version", "LastAttemptVersion", "LastAttemptStatus" })
                        if (k.GetValue(v) is { } x)
                            r.UpdateHistory[id + " / " + v] = Convert.ToString(x) ?? "";
                }
        }
        catch { }

        try
        {
            // A null match leaves OemPage and OemPageUrl empty.
            var m = Oem.VendorPages.ForBoard(Oem.MachineInfo.Detect());
            if (m != null) { r.OemPage = m.Title; r.OemPageUrl = m.Url; }
        }
        catch { }

        return r;
    }
}
