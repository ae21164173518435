using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

namespace BridaZo.App.Oem;

/// <summary>
/// Driver packs that Windows Update does NOT ship — the vendor's own catalog for YOUR exact
/// model/product code.
/// </summary>
public static class OemCatalogs
{
    public static readonly IOemProvider[] All = { new DellProvider(), new HpProvider(), new LenovoProvider() };

    /// <summary>
    /// Best vendor pack for this model. Null on ARM64 Windows, when no vendor handles the machine,
    /// or when the vendor has nothing for this exact model/OS.
    /// </summary>
    public static async Task<OemPack?> FindBestAsync(MachineInfo m, CancellationToken ct = default)
    {
        // vendor packs cover x86/x64 machines only
        if (Tools.Arch.IsArm64Os) return null;
        // The first provider whose Handles matches wins, so the order of All decides which vendor
        // claims a machine that more than one could match.
        var provider = All.FirstOrDefault(p => p.Handles(m));
        return provider == null ? null : OemPick.Best(await provider.FindAsync(m, ct), m);
    }
}
