namespace BridaZo.App.Tools;

/// <summary>
/// A driver or service that matches no installed program: Kind is "Driver" or "Service", File its
/// program file (as Windows names it when the file was not found), State as Windows reports it, and
/// Why says in plain words what was tried and found nothing.
/// </summary>
public sealed record Ghost(string Kind, string Name, string File, string State, string Why);
