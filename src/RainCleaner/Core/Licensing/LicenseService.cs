using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RainCleaner.Core.Licensing;

/// <summary>A Rain Cleaner licence as this PC holds it.</summary>
public sealed record CleanerLicense(string Key, LicensePlan Plan)
{
    public bool IsPro => Plan == LicensePlan.Pro;
}

/// <summary>
/// Reads the Rain Cleaner licence stored on this PC. It is Pro only when the licence server's
/// signature over it verifies, it was issued for this machine and it has not expired; anything
/// else, a missing file included, is Free.
/// </summary>
public sealed class LicenseService
{
    /// <summary>The licence server's public key: it can only verify, never sign.</summary>
    private const string DefaultPublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAqw2OAqdjSFlC+LU1O6Ma\n" +
        "c63C4Y2PvypVSumzU/8hT7aN/67KdDD8gNXgY6attv/E/wilh6IWHVpQ+wZiZpK5\n" +
        "kJNjXmIPScImWZlhefFbVcD9maNdO4knrKC96mERvIhdbwF0S5N8pELlscOiWM8M\n" +
        "3WUl8oeQzPPJeTqn0mYpDNU+D1M6wzJWrssMQRBfGmRxu1UVWXo4hTNdlkRqz4zZ\n" +
        "Q7GRxzoXuep6Vf5ut52V1Tqca0uCd337QtxFzSTILK1MBXd0fPqvgnc+5AoQgO3c\n" +
        "g0jlbFjhxEoD74kWXpBt9AXI1ejgkqMcikIIedHQramOMZvMvk9qVBVfej/ycDUb\n" +
        "/wIDAQAB\n" +
        "-----END PUBLIC KEY-----";

    private readonly string _path;
    private readonly string _publicKeyPem;
    private readonly string _machineId;

    /// <param name="path">The licence file; null for <c>%ProgramData%\RainCleaner\license.json</c>.</param>
    /// <param name="publicKeyPem">The key that verifies it; null for the licence server's.</param>
    /// <param name="machineId">This PC; null for <see cref="MachineIdentity.Current"/>.</param>
    public LicenseService(string? path, string? publicKeyPem, string? machineId)
    {
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RainCleaner", "license.json");
        _publicKeyPem = publicKeyPem ?? DefaultPublicKeyPem;
        _machineId = machineId ?? MachineIdentity.Current;
    }

    /// <summary>The stored licence, checked; Free whenever any check fails.</summary>
    public CleanerLicense Load()
    {
        var free = new CleanerLicense("", LicensePlan.Free);
        try
        {
            if (!File.Exists(_path)) return free;
            var s = JsonSerializer.Deserialize<Stored>(File.ReadAllText(_path));
            if (s is null || string.IsNullOrEmpty(s.Key) || s.ExpiresUtc is null || string.IsNullOrEmpty(s.Signature)) return free;
            // A licence for a different machine is worth nothing, even with a valid signature.
            if (_machineId.Length == 0 || !string.Equals(s.MachineId, _machineId, StringComparison.OrdinalIgnoreCase)) return free;
            using var rsa = RSA.Create();
            rsa.ImportFromPem(_publicKeyPem);
            var message = Encoding.UTF8.GetBytes($"raincleaner|{s.Key}|{s.MachineId}|{s.ExpiresUtc.Value.ToUnixTimeSeconds()}");
            if (!rsa.VerifyData(message, Convert.FromBase64String(s.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return free;
            return s.ExpiresUtc.Value > DateTimeOffset.UtcNow ? new CleanerLicense(s.Key, LicensePlan.Pro) : free;
        }
        catch { return free; }
    }

    private sealed class Stored
    {
        public string Key { get; set; } = "";
        public string MachineId { get; set; } = "";
        public DateTimeOffset? ExpiresUtc { get; set; }
        public string Signature { get; set; } = "";
    }
}
