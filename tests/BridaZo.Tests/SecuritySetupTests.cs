using BridaZo.App.Tools;

namespace BridaZo.Tests;

[Collection("StandIn")]
public class SecuritySetupTests
{
    [Theory]
    [InlineData("dword:00000000", Tri.No)]
    [InlineData("dword:00000001", Tri.Yes)]
    [InlineData(null, Tri.Unknown)]
    public void Security_setup_reads_the_firewall_profiles_the_accounts_the_administrators_and_the_update_source(string? publicProfile, Tri publicFirewall)
    {
        var m = new StandInMachine();
        var reg = Path.Combine(m.Folder, "registry.reg");
        var line = "PublicProfile]\n\"EnableFirewall\"=dword:00000000";
        // Replacing the key header together with its value line removes the value in the null
        // case, leaving the key with no EnableFirewall.
        File.WriteAllText(reg, File.ReadAllText(reg).Replace(line, publicProfile is null ? "PublicProfile]" : line.Replace("dword:00000000", publicProfile)));
        m.Enter();
        try
        {
            var r = SecuritySetup.Read();

            Assert.Equal((Tri.Yes, Tri.Yes, publicFirewall), (r.DomainFirewall, r.PrivateFirewall, r.PublicFirewall));
            // Each account is flattened to name, disabled flag and password-required state, in the
            // sample's order.
            Assert.Equal(["Administrator|True|Yes", "Guest|True|No", "pat|False|Yes", "helpdesk|False|No"],
                r.Accounts!.Select(a => $"{a.Name}|{a.Disabled}|{a.PasswordRequired}"));
            Assert.Equal([@"LAPTOP-X15\Administrator", @"LAPTOP-X15\helpdesk", @"CORP\Domain Admins"], r.Administrators!);
            // The sample names a managed update server, so the source reads as WSUS.
            Assert.Equal("Managed update server (WSUS)", r.Updates.Source);
        }
        finally
        {
            StandInMachine.Leave();
            Directory.Delete(m.Folder, true);
        }
    }
}
