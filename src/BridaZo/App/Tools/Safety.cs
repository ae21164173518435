namespace BridaZo.App.Tools;

/// <summary>
/// How much can go wrong when a recommended action is carried out, from least to most; the
/// "What to do" page's filters and its "Safety level" sort use this order.
/// </summary>
public enum Safety
{
    /// <summary>Keeps every driver a device runs on (a look, a rescan, an unused old copy), or updates
    /// one of a class that may be rolled back automatically.</summary>
    Safe,

    /// <summary>Updates the graphics driver, or reinstalls the driver of a device with a problem (a new
    /// driver is not promised to fix it); also a safe update to a driver older than the one installed.</summary>
    NeedsAttention,

    /// <summary>Changes the driver of a network, storage or system device, or one of unknown class: never
    /// rolled back automatically, and a wrong one can cut the connection or stop the PC from starting.</summary>
    Risky,

    /// <summary>A risky update to a driver dated before the one installed.</summary>
    SuperRisky,
}
