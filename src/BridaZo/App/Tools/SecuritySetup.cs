using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BridaZo.App.Tools;

/// <summary>
/// Reads, without changing anything, what the Security Setup page shows: Windows Firewall per
/// profile, the local accounts and who is in the local Administrators group, and the update source.
/// What cannot be read stays Unknown (or null for a list).
/// </summary>
public static class SecuritySetup
{
    private const string Firewall = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\";

    /// <summary>Reads the firewall profiles, the accounts, the Administrators group and <see cref="UpdatePolicy.Read"/>.</summary>
    public static SecuritySetupReport Read() =>
        new(FirewallOn("DomainProfile"), FirewallOn("StandardProfile"), FirewallOn("PublicProfile"), Accounts(), Administrators(), UpdatePolicy.Read());

    /// <summary>A profile's EnableFirewall: 1 is Yes, 0 is No, anything else or nothing is Unknown.</summary>
    private static Tri FirewallOn(string profile)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(Firewall + profile);
            return key?.GetValue("EnableFirewall") switch { 1 => Tri.Yes, 0 => Tri.No, _ => Tri.Unknown };
        }
        catch { return Tri.Unknown; }
    }

    /// <summary>The accounts of this PC itself (not the domain's), or null when WMI gives none.</summary>
    private static IReadOnlyList<LocalAccount>? Accounts()
    {
        try
        {
            using var s = new ManagementObjectSearcher("SELECT Name, Disabled, PasswordRequired FROM Win32_UserAccount WHERE LocalAccount=TRUE");
            return s.Get().Cast<ManagementObject>().Select(a => new LocalAccount(a["Name"] as string ?? "", a["Disabled"] is true,
                a["PasswordRequired"] switch { true => Tri.Yes, false => Tri.No, _ => Tri.Unknown })).ToList();
        }
        catch { return null; }
    }

    /// <summary>
    /// The members of the local Administrators group as "DOMAIN\Name", the group found by its
    /// well-known SID since its name is translated; null when it cannot be read.
    /// </summary>
    private static IReadOnlyList<string>? Administrators()
    {
        try
        {
            using var g = new ManagementObjectSearcher("SELECT Domain, Name FROM Win32_Group WHERE LocalAccount=TRUE AND SID='S-1-5-32-544'");
            if (g.Get().Cast<ManagementObject>().FirstOrDefault() is not { } group) return null;
            using var m = new ManagementObjectSearcher($"SELECT PartComponent FROM Win32_GroupUser WHERE GroupComponent='Win32_Group.Domain=\"{group["Domain"]}\",Name=\"{group["Name"]}\"'");
            return m.Get().Cast<ManagementObject>().Select(u => Regex.Match(u["PartComponent"] as string ?? "", "Domain=\"([^\"]*)\",Name=\"([^\"]*)\""))
                .Where(x => x.Success).Select(x => $@"{x.Groups[1].Value}\{x.Groups[2].Value}").ToList();
        }
        catch { return null; }
    }
}
