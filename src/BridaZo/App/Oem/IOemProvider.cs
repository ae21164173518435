namespace BridaZo.App.Oem;

/// <summary>A vendor source of driver packs for a machine.</summary>
public interface IOemProvider
{
    string Vendor { get; }

    /// <summary>
    /// Callers check this before FindAsync for the same machine.
    /// </summary>
    bool Handles(MachineInfo m);

    /// <summary>
    /// Cancellation ends the search early.
    /// </summary>
    Task<IReadOnlyList<OemPack>> FindAsync(MachineInfo m, CancellationToken ct = default);
}
