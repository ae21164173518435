namespace BridaZo.App.Oem;

// One driver pack on the vendor's site: the whole edition an OEM ships as a single
// download. Everything here is display data; the provider fills it in from the vendor's catalog.
public sealed record OemPack(string Vendor, string Title, string Url, long SizeBytes,
                             string Hash, string HashAlgorithm, DateTime? Date,
                             int OsRank, int Bits, string Kind)
{
    /// <summary>
    /// Url must be absolute or this throws. ".../Latitude%205420.cab" gives "Latitude 5420.cab".
    /// </summary>
    public string FileName => Uri.UnescapeDataString(Path.GetFileName(new Uri(Url).AbsolutePath));

    /// <summary>
    /// Binary units: 5,500,000 bytes shows "5 MB" and 1,610,612,736 shows "1.5 GB". A zero or
    /// unparsed size shows "0 KB".
    /// </summary>
    public string SizeText => SizeBytes switch
    {
        < 1 << 20 => $"{SizeBytes / 1024.0:0} KB",
        < 1 << 30 => $"{SizeBytes / (double)(1 << 20):0} MB",
        _         => $"{SizeBytes / (double)(1L << 30):0.#} GB",
    };
}

public static class OemPick
{
    // The pack to offer: the right architecture and the newest Windows release that is
    // not newer than the machine; among those, the newest date. A machine nothing was
    // built for gets nothing.
    public static OemPack? Best(IEnumerable<OemPack> packs, MachineInfo m)
        => packs.Where(p => p.Bits == (m.Is64Bit ? 64 : 32) && p.OsRank <= m.OsRank)
                .OrderByDescending(p => p.OsRank).ThenByDescending(p => p.Date ?? DateTime.MinValue)
                .FirstOrDefault();

    /// <summary>
    /// Keeps only letters and digits, lowercased, so "Latitude 5420" and "latitude-5420" compare
    /// equal. Null gives an empty string.
    /// </summary>
    public static string Norm(string? s)
        => new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
}
