namespace BridaZo.App.Tools;

/// <summary>A local account of this PC: its name, whether it is disabled, and whether Windows requires it to have a password.</summary>
public sealed record LocalAccount(string Name, bool Disabled, Tri PasswordRequired);
