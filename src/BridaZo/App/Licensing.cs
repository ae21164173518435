using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using RainCleaner.Core.Licensing;

namespace BridaZo.App;

public sealed record LoyaltyOffer(bool Eligible, int Percent, string Tier, string CleanerKey);

/// <summary>
/// The BridaZo Pro licence, signed by the licence server and stored in
/// %ProgramData%\BridaZo\license.json.
/// </summary>
public sealed class DriverLicense
{
    internal const string Endpoint = "https://license-server.example/v1";

    // Public to anyone who has the programme; it can only VERIFY, never sign, so that is safe.
    private const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAqw2OAqdjSFlC+LU1O6Ma\n" +
        "c63C4Y2PvypVSumzU/8hT7aN/67KdDD8gNXgY6attv/E/wilh6IWHVpQ+wZiZpK5\n" +
        "kJNjXmIPScImWZlhefFbVcD9maNdO4knrKC96mERvIhdbwF0S5N8pELlscOiWM8M\n" +
        "3WUl8oeQzPPJeTqn0mYpDNU+D1M6wzJWrssMQRBfGmRxu1UVWXo4hTNdlkRqz4zZ\n" +
        "Q7GRxzoXuep6Vf5ut52V1Tqca0uCd337QtxFzSTILK1MBXd0fPqvgnc+5AoQgO3c\n" +
        "g0jlbFjhxEoD74kWXpBt9AXI1ejgkqMcikIIedHQramOMZvMvk9qVBVfej/ycDUb\n" +
        "/wIDAQAB\n" +
        "-----END PUBLIC KEY-----";

    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BridaZo", "license.json");

    private static bool Verify(DriverLicenseState s)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(s.Signature) || s.ExpiresUtc == null) return false;
            using var rsa = RSA.Create();
            rsa.ImportFromPem(PublicKeyPem);
            // The signed message is "bridazo|key|machine|expiry in Unix seconds". Changing any
            // field, the order or the separator makes every licence already issued fail to verify.
            var message = Encoding.UTF8.GetBytes($"bridazo|{s.Key}|{s.MachineId}|{s.ExpiresUtc.Value.ToUnixTimeSeconds()}");
            var sig = Convert.FromBase64String(s.Signature);
            if (!rsa.VerifyData(message, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return false;
            if (s.ServerUnix <= 0) return true; // licence signed BEFORE the lease field: no clock to check
            // The lease signature ties the server's time to this key and machine, so ServerUnix
            // cannot be edited in the file without breaking the check.
            var lease = Encoding.UTF8.GetBytes($"bridazolease|{s.Key}|{s.MachineId}|{s.ServerUnix}");
            return !string.IsNullOrWhiteSpace(s.LeaseSignature)
                && rsa.VerifyData(lease, Convert.FromBase64String(s.LeaseSignature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }

    private static readonly HttpClient Http = Net.Client(TimeSpan.FromSeconds(20));

    public async Task<(bool ok, string message)> ActivateAsync(string rawKey)
    {
        var key = NormalizeKey(rawKey);
        // After normalisation the key must be exactly 25 letters or digits; dashes and spaces do
        // not count.
        if (key.Length != 25) return (false, "That does not look like a BridaZo key.");

        var (ok, msg, _) = await ContactAsync(key);
        return (ok, ok ? "BridaZo Pro is active on this PC." : msg);
    }

    /// <summary>Background refresh: asks the server again so a suspension or revocation reaches this PC.
    /// Only an expired/revoked/unknown answer from the server deletes the local licence.</summary>
    public async Task<bool> RefreshAsync()
    {
        var cur = LoadRaw();
        // With no stored key there is nothing to re-check, so the server is not contacted.
        if (string.IsNullOrEmpty(cur.Key)) return false;
        var (ok, msg, dead) = await ContactAsync(cur.Key);
        // Only a terminal answer deletes the file. Network errors and unverifiable replies keep
        // the cached licence.
        if (!ok && dead) { try { File.Delete(_path); } catch { } }
        return ok;
    }

    private async Task<(bool ok, string message, bool terminal)> ContactAsync(string key)
    {
        try
        {
            var res = await Http.PostAsJsonAsync(Endpoint + "/activate",
                new { key, machineId = MachineIdentity.Current, product = "bridazo" });
            var body = await res.Content.ReadFromJsonAsync<JsonElement>();
            // A reply without a status counts as a failure. The message can be null, hence the
            // fallback text.
            var status = body.TryGetProperty("status", out var s) ? s.GetString() : "";

            if (status != "ok")
            {
                var msg = body.TryGetProperty("message", out var m) ? m.GetString() : "Activation failed.";
                // terminal==true means the server said explicitly that the key is no longer valid
                // (revoked/expired/unknown). Any other failure keeps the cached licence.
                return (false, msg ?? "Activation failed.", status == "expired" || status == "revoked" || status == "unknown");
            }

            var next = new DriverLicenseState
            {
                Key = key,
                MachineId = MachineIdentity.Current,
                ExpiresUtc = DateTimeOffset.Parse(body.GetProperty("expiresUtc").GetString()!),
                Signature = body.GetProperty("signature").GetString() ?? "",
                Billing = body.TryGetProperty("billing", out var bp) ? bp.GetString() ?? "" : "",
                ServerUnix = body.TryGetProperty("serverUnix", out var su) ? su.GetInt64() : 0,
                LeaseSignature = body.TryGetProperty("leaseSignature", out var ls) ? ls.GetString() ?? "" : "",
                LastVerifiedUtc = DateTimeOffset.UtcNow,
            };

            // Do not trust a server response that we cannot verify. A failed verification is not the
            // server revoking the key, so it is treated as a transient failure and the licence we
            // already have is kept.
            if (!Verify(next))
                return (false, "The server's answer could not be verified.", false);

            Save(next);
            // Feeds the verified server time into the protected clock, so a later rollback below
            // it can be seen offline.
            TouchClock(next.ServerUnix);
            return (true, "", false);
        }
        catch (Exception ex)
        {
            return (false, "Could not reach the licence server: " + ex.Message, false);
        }
    }

    // ---- Protected clock (anti set-the-time-back) ----
    // The highest clock moment ever seen, stored in two places with an HMAC so it can not
    // be forged; deleting one copy still leaves the other.
    private static string[] ClockFiles => new[]
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BridaZo", "clock.dat"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BridaZo", "clock.dat"),
    };
    private static string Mac(long v)
    {
        using var h = new HMACSHA256(SHA256.HashData(Encoding.UTF8.GetBytes("bridazo-clock|" + MachineIdentity.Current)));
        // The key is derived from the machine id, so a clock file copied from another machine
        // fails the check. The MAC is cut to its first 24 hex characters, and ReadClock compares
        // that form case-insensitively.
        return Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes(v.ToString()))).Substring(0, 24);
    }
    private static long ReadClock()
    {
        long best = 0;
        foreach (var f in ClockFiles)
        {
            try
            {
                var p = File.ReadAllText(f).Trim().Split('|');
                // A missing, malformed or wrongly signed copy is ignored. The highest valid value
                // of the two copies wins, and the result is 0 if neither is valid.
                if (p.Length == 2 && long.TryParse(p[0], out var v) && string.Equals(p[1], Mac(v), StringComparison.OrdinalIgnoreCase))
                    best = Math.Max(best, v);
            }
            catch { }
        }
        return best;
    }
    private static void WriteClock(long v)
    {
        foreach (var f in ClockFiles)
        {
            // Each copy is written on its own, so failing to write one still leaves the other
            // updated.
            try { Directory.CreateDirectory(Path.GetDirectoryName(f)!); File.WriteAllText(f, v + "|" + Mac(v)); }
            catch { }
        }
    }
    internal static long TouchClock(long serverUnix = 0)
    {
        var clock = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var read = ReadClock();
        var wanted = Math.Max(Math.Max(read, serverUnix), clock);
        // Writes only when the new value is more than 300 s past the stored one, so an ordinary
        // load does not rewrite both files. The stored value can therefore trail the real clock by
        // up to five minutes.
        if (wanted > read + 300) WriteClock(wanted);
        // Returns the stored or server maximum from before this call, never the local clock.
        // Example: read 1000, serverUnix 0, clock 1200 gives no write (1200 is not past 1300) and
        // returns 1000.
        return Math.Max(read, serverUnix);
    }

    // Raw read with NO checking: used only to get back the stored key for a re-check.
    private DriverLicenseState LoadRaw()
    {
        try
        {
            return !File.Exists(_path)
                ? new DriverLicenseState()
                : JsonSerializer.Deserialize<DriverLicenseState>(File.ReadAllText(_path)) ?? new DriverLicenseState();
        }
        catch { return new DriverLicenseState(); }
    }

    // ---- loyalty offer for existing cleaner customers ----
    public async Task<LoyaltyOffer> CheckLoyaltyAsync(string? typedCleanerKey = null)
    {
        var key = "";
        if (!string.IsNullOrWhiteSpace(typedCleanerKey))
        {
            key = NormalizeKey(typedCleanerKey);
        }
        else
        {
            try
            {
                var cleanerLic = new LicenseService(null, null, null).Load();
                if (cleanerLic.IsPro) key = cleanerLic.Key;
            }
            catch { }
        }
        // With no 25-character key (none typed, and no Pro cleaner licence) the answer is "not
        // eligible" without contacting the server.
        if (key.Length != 25) return new LoyaltyOffer(false, 0, "none", "");
        try
        {
            var res = await Http.PostAsJsonAsync(Endpoint + "/driver/offer", new { key });
            var body = await res.Content.ReadFromJsonAsync<JsonElement>();
            var eligible = body.TryGetProperty("eligible", out var e) && e.GetBoolean();
            var pct = body.TryGetProperty("discountPercent", out var p) ? p.GetInt32() : 0;
            var tier = body.TryGetProperty("tier", out var tr) ? tr.GetString() ?? "none" : "none";
            // The key is handed back only when eligible, so a refused offer carries no key into
            // BuyUrl.
            return new LoyaltyOffer(eligible, pct, tier, eligible ? key : "");
        }
        catch { return new LoyaltyOffer(false, 0, "none", ""); }
    }

    public async Task<(bool ok, string message)> AiCheckoutAsync(DriverLicenseState lic)
    {
        try
        {
            var res = await Http.PostAsJsonAsync(Endpoint + "/driver/ai/checkout", new { key = lic.Key, machineId = lic.MachineId });
            var body = await res.Content.ReadFromJsonAsync<JsonElement>();
            // Only a URL starting with the expected checkout prefix is returned for opening;
            // anything else is reported as a failure.
            if (body.TryGetProperty("url", out var u) && (u.GetString() ?? "").StartsWith("https://checkout.stripe.com/"))
                return (true, u.GetString()!);
            return (false, body.TryGetProperty("message", out var m) ? m.GetString() ?? "The payment page could not be opened." : "The payment page could not be opened.");
        }
        catch (Exception ex) { return (false, "Could not reach the server: " + ex.Message); }
    }

    /// <summary>
    /// The ck parameter is added only when a cleaner key is given. Both values are escaped.
    /// </summary>
    public string BuyUrl(string plan, string cleanerKey)
        => Endpoint + "/driver/buy?plan=" + Uri.EscapeDataString(plan) + "&consent=1"
           + (string.IsNullOrEmpty(cleanerKey) ? "" : "&ck=" + Uri.EscapeDataString(cleanerKey));

    /// <summary>Reads the licence and checks everything, including that the licence is not a copy of
    /// one made for a different machine.</summary>
    public DriverLicenseState Load()
    {
        try
        {
            if (!File.Exists(_path)) return new DriverLicenseState();
            var s = System.Text.Json.JsonSerializer.Deserialize<DriverLicenseState>(File.ReadAllText(_path))
                    ?? new DriverLicenseState();

            // A licence for a DIFFERENT machine is worth nothing, even though its signature checks out.
            if (!string.Equals(s.MachineId, MachineIdentity.Current, StringComparison.OrdinalIgnoreCase))
                return new DriverLicenseState();

            // Anyone can edit this file; only an unbroken signature is believed.
            if (!Verify(s))
                return new DriverLicenseState();

            // Record the clock moment now, so a later clock rollback can be detected even offline.
            s.TrustedMaxUnix = TouchClock(s.ServerUnix);

            // Signature valid, but date rolled BACK (by more than 24 h, or an hour behind the last
            // trusted moment): flag it so the status line can explain.
            if (s.ServerUnix > 0 && !s.IsProAt(DateTimeOffset.UtcNow))
                if (DateTimeOffset.UtcNow < DateTimeOffset.FromUnixTimeSeconds(Math.Max(s.ServerUnix - 86400, s.TrustedMaxUnix - 3600)))
                    s.ClockBehind = true;
            return s;
        }
        catch { return new DriverLicenseState(); }
    }

    private void Save(DriverLicenseState s)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var json = System.Text.Json.JsonSerializer.Serialize(s,
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        // Write fully to a temporary file, then swap it in, so an interrupted write never leaves a broken licence.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, json);
        // The move replaces an existing licence in one step.
        File.Move(tmp, _path, overwrite: true);
    }

    /// <summary>
    /// Keeps only letters and digits, upper-cased: "abcd-efgh" becomes "ABCDEFGH". Activation and
    /// the loyalty check both use this form.
    /// </summary>
    public static string NormalizeKey(string key) =>
        new string(key.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
}
