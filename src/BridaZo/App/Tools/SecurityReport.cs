using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace BridaZo.App.Tools;

/// <summary>One installed driver package, checked against the app's own sources.</summary>
public sealed record DriverFinding(
    string Name, string Path, string Version, string Company, string State, string Sha256,
    string AuthentiHash, string Signature, string Signer, string Verdict, string Detail,
    // The machine this finding was read from.
    string Machine = "unknown"
);

/// <summary>
/// The PC-wide security settings, reported alongside the per-driver findings.
/// </summary>
public sealed class SystemSecurity
{
    public Tri SecureBoot { get; set; }
    public string SecureBootNote { get; set; } = "";
    public Tri Tpm { get; set; }
    public string TpmVersion { get; set; } = "";
    public Tri Vbs { get; set; }
    public Tri MemoryIntegrity { get; set; }
    public Tri BlocklistPreference { get; set; }
    public string BlocklistNote { get; set; } = "";
    /// <summary>
    /// Starts as "Cannot be determined" and keeps that text unless a reader sets another value.
    /// </summary>
    public string BlocklistEnforcement { get; set; } = "Cannot be determined";
    public string Windows { get; set; } = "";
}

public sealed class SecurityReport
{
    /// <summary>
    /// Identifies the report format and its version, so a reader can reject a report in a format it
    /// does not know.
    /// </summary>
    public string Schema { get; set; } = "bridazo.security-audit/1";
    public string Generated { get; set; } = "";
    public string Tool { get; set; } = "";
    public string Model { get; set; } = "";
    public SystemSecurity System { get; set; } = new();
    public List<DriverFinding> Drivers { get; set; } = [];
    /// <summary>
    /// Drivers that were left out of Drivers are counted here rather than listed.
    /// </summary>
    public int Skipped { get; set; }
    /// <summary>
    /// Records which definitions the findings were checked against, so a clean result still names
    /// its sources.
    /// </summary>
    public List<BlocklistSource> Sources { get; set; } = [];
}

/// <summary>
/// One source of the blocklist definitions and where it came from, so a passing check says what
/// it checked against instead of simply that it passed.
/// </summary>
public sealed class BlocklistSource
{
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string Built { get; set; } = "";
    /// <summary>Entries this source put into the in-memory index.</summary>
    public int Entries { get; set; }
    /// <summary>One sentence describing what part of the file this reader actually uses.</summary>
    public string Coverage { get; set; } = "";
}
