namespace BridaZo.App.Tools;

/// <summary>
/// One camera or scanner: the device, its driver (null when none is installed), whether that
/// driver is Windows' own, and its problem code in plain words (<see cref="Pnp.Explain"/>'s title
/// and text; "Working" for none).
/// </summary>
public sealed record CameraStatus(PnpDevice Device, PnpDriver? Driver, bool InBox, string ProblemTitle, string ProblemText);
