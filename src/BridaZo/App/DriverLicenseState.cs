using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using BridaZo.App;
using BridaZo.App.Oem;
using BridaZo.App.Tools;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BridaZo.App;

/// <summary>
/// The stored licence lease for this machine and whether it still counts as Pro.
/// </summary>
public sealed class DriverLicenseState
{
    /// <summary>How long a verified online answer stays acceptable offline.</summary>
    public const int LeaseDays = 7;

    /// <summary>
    /// Empty strings stand for "not set"; IsProAt treats an empty Key as not Pro.
    /// </summary>
    public string Key { get; set; } = "";
    public string MachineId { get; set; } = "";
    public string Signature { get; set; } = "";
    public string Billing { get; set; } = "";
    public string LeaseSignature { get; set; } = "";
    /// <summary>When the lease ends.</summary>
    public DateTimeOffset? ExpiresUtc { get; set; }
    public DateTimeOffset? LastVerifiedUtc { get; set; }
    public DateTimeOffset? LastSeenUtc { get; set; }
    public bool ClockBehind { get; set; }
    /// <summary>The server's date for the lease (Unix seconds). Zero until one arrives.</summary>
    public long ServerUnix { get; set; }
    /// <summary>The newest date this PC has been shown (Unix seconds). Not saved.</summary>
    [JsonIgnore]
    public long TrustedMaxUnix { get; set; }

    /// <summary>Pro at <paramref name="now"/>: a key, an unexpired lease, a server date no more than
    /// <see cref="LeaseDays"/> old, and a clock that was not set back.</summary>
    public bool IsProAt(DateTimeOffset now)
    {
        // No key, no expiry or no server date means never Pro.
        if (string.IsNullOrEmpty(Key) || ExpiresUtc == null || ServerUnix <= 0) return false;
        var validatedAt = DateTimeOffset.FromUnixTimeSeconds(ServerUnix);
        // A clock more than a day before the server's date has been set back, e.g. server date 10
        // March and local clock 8 March gives false.
        if (now < validatedAt.AddDays(-1)) return false;
        // Checked before the expiry so moving the date back is not told the lease has run out.
        if (TrustedMaxUnix > 0 && now < DateTimeOffset.FromUnixTimeSeconds(TrustedMaxUnix).AddHours(-1))
            return false;
        // Offline use lasts LeaseDays after the server date, e.g. checked on the 1st, still Pro
        // through the 8th, even if ExpiresUtc is later.
        if (now > validatedAt.AddDays(LeaseDays)) return false;
        return ExpiresUtc.Value > now;
    }

    public bool IsPro => IsProAt(DateTimeOffset.UtcNow);
    /// <summary>
    /// Asks for a new check once the server date is over a day old, well before the seven-day lease
    /// runs out; with no server date yet it always asks.
    /// </summary>
    public bool NeedsRefresh => !string.IsNullOrEmpty(Key) && ExpiresUtc != null
        && (ServerUnix <= 0
        ? true : DateTimeOffset.UtcNow > DateTimeOffset.FromUnixTimeSeconds(ServerUnix).AddDays(1));
}
