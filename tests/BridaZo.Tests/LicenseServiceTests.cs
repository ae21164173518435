/*
 * Checks that LicenseService.Load gives a licence without Pro in four cases: no file, no
 * signature, a signature that does not verify, and a licence bound to another machine id. Each
 * case writes its JSON into a temporary folder that Dispose deletes.
 */
using RainCleaner.Core.Licensing;

namespace BridaZo.Tests;

[Collection("StandIn")]
public class LicenseServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Theory]
    [InlineData(null)]
    [InlineData("""{"Key":"K","MachineId":"machine-id","ExpiresUtc":"2099-01-01T00:00:00Z"}""")]
    [InlineData("""{"Key":"K","MachineId":"machine-id","ExpiresUtc":"2099-01-01T00:00:00Z","Signature":"AAECAwQFBgcICQoLDA0ODw=="}""")]
    [InlineData("""{"Key":"K","MachineId":"other-machine","ExpiresUtc":"2099-01-01T00:00:00Z","Signature":"AAECAwQFBgcICQoLDA0ODw=="}""")]
    public void Load_is_free_for_a_missing_unsigned_forged_or_foreign_licence(string? json)
    {
        var path = Path.Combine(_dir, "license.json");
        if (json is not null) File.WriteAllText(path, json);

        // The service gets the licence path, null as its second argument, and the machine id the
        // matching cases carry.
        var licence = new LicenseService(path, null, "machine-id").Load();

        Assert.False(licence.IsPro);
    }
}
