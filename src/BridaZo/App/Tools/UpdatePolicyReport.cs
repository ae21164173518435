using System.Collections.Generic;
using System.Linq;

namespace BridaZo.App.Tools;

/// <summary>
/// A single update-ownership fact: WHO controls updates, on WHICH line,
/// and what it means for BridaZo. Commodity data — no I/O.
/// </summary>
public sealed record PolicyFact(string Name, string Value, string Where, string Meaning);

/// <summary>
/// One driver/firmware update Windows Update would deliver, independent of
/// Dell Command Update. No I/O.
/// </summary>
public sealed record WuDriverUpdate(
    string Title,
    string Manufacturer,
    string Class,
    string Model,
    string Date,
    string HardwareId,
    bool IsFirmware);

/// <summary>
/// "Who owns driver updates on this box?" report. System.Text.Json
/// serialization contract. Pure data — the collector does all I/O.
/// </summary>
public sealed class UpdatePolicyReport
{
    /// <summary>
    /// Serialized with every report; bump the trailing number when the JSON shape changes
    /// incompatibly.
    /// </summary>
    public string Schema { get; set; } = "bridazo.update-policy/1";
    public string Generated { get; set; } = "";

    /// <summary>Effective owner of driver updates, derived from policy.</summary>
    public string Source { get; set; } = "";
    /// <summary>Which policy branch decided Source.</summary>
    public string SourceDetail { get; set; } = "";
    /// <summary>A sentence saying whether a policy excludes drivers from Windows Update.</summary>
    public string DriversPolicy { get; set; } = "";
    /// <summary>A sentence saying whether the PC is joined to a domain or enrolled in device management (MDM).</summary>
    public string Managed { get; set; } = "";
    /// <summary>
    /// Lists start empty rather than null, so readers can enumerate without checks.
    /// </summary>
    public List<PolicyFact> Policies { get; set; } = new();

    /// <summary>Empty string = WU catalogue not queried.</summary>
    public string Queried { get; set; } = "";
    /// <summary>
    /// Stays "NotRun" until the collector queries Windows Update, so an empty Updates list alone
    /// does not mean no updates are pending.
    /// </summary>
    public string CheckState { get; set; } = "NotRun";
    public string CheckDetail { get; set; } = "";
    public List<WuDriverUpdate> Updates { get; set; } = new();

    /// <summary>
    /// Computed from Updates on every read, so it can never disagree with the list; an empty
    /// Updates, including when the catalogue was not queried, gives false.
    /// </summary>
    public bool FirmwareUpdateReported => Updates.Any(u => u.IsFirmware);
}
