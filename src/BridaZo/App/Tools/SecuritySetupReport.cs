namespace BridaZo.App.Tools;

/// <summary>
/// What the Security Setup page shows: Windows Firewall on or off for the domain, private and public
/// profiles (Unknown when not recorded), the local accounts, the members of the local Administrators
/// group as "DOMAIN\Name" (either list null when Windows would not give it) and where updates come from.
/// </summary>
public sealed record SecuritySetupReport(
    Tri DomainFirewall, Tri PrivateFirewall, Tri PublicFirewall,
    IReadOnlyList<LocalAccount>? Accounts, IReadOnlyList<string>? Administrators, UpdatePolicyReport Updates);
