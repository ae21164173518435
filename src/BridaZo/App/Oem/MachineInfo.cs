using System.Management;
using System.Runtime.InteropServices;

namespace BridaZo.App.Oem;

// What the machine says about itself, so an OEM provider can recognise its systems
// and pick the pack for the Windows release that is installed.
public sealed record MachineInfo(string Manufacturer, string Model, string Sku, string BoardId,
                                 string ProductName, bool Is64Bit, int OsRank, string OsLabel)
{
    // The rank of the NT version the packs are keyed on.
    public static int RankOf(Version v, int build) => (v.Major, v.Minor) switch
    {
        (>= 10, _) => build >= 22000 ? 110 : 100,
        (6, 3)     => 81,
        (6, 2)     => 80,
        (6, 1)     => 70,
        (6, _)     => 60,
        _          => 50,
    };

    /// <summary>
    /// Any rank not listed, including unknown ones, reads "Windows XP".
    /// </summary>
    public static string LabelOf(int rank) => rank switch
    {
        110 => "Windows 11",
        100 => "Windows 10",
        81  => "Windows 8.1",
        80  => "Windows 8",
        70  => "Windows 7",
        60  => "Windows Vista",
        _   => "Windows XP",
    };

    public static MachineInfo Detect()
    {
        // Returns the trimmed property of the first instance found. No instance, a null or
        // non-string value, or any WMI error gives an empty string.
        static string One(string cls, string prop)
        {
            try
            {
                using var s = new ManagementObjectSearcher($"SELECT {prop} FROM {cls}");
                foreach (ManagementBaseObject o in s.Get()) return ((o[prop] as string) ?? "").Trim();
            }
            catch { }
            return "";
        }

        var v = Environment.OSVersion.Version;
        // Windows 10.0 build 22631 ranks 110 and build 19045 ranks 100. NT 5.x and any unmatched
        // version rank 50.
        var rank = RankOf(v, v.Build);
        return new(One("Win32_ComputerSystem", "Manufacturer"),
                   One("Win32_ComputerSystem", "Model"),
                   One("Win32_ComputerSystem", "SystemSKUNumber"),
                   One("Win32_BaseBoard", "Product"),
                   One("Win32_ComputerSystemProduct", "Name"),
                   Environment.Is64BitOperatingSystem,
                   rank, LabelOf(rank));
    }
}
