namespace BridaZo.App.Tools;

/// <summary>A device Windows reports a problem for, with <see cref="Pnp.Explain"/>'s title and text for its code.</summary>
public sealed record DeviceProblem(PnpDevice Device, string Title, string Text);
