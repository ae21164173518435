namespace RainCleaner.Core.Startup;

/// <summary>
/// One thing that starts with Windows: where it is registered, its name there, the command as
/// written, the program file that command starts, the publisher of the installed program that file
/// belongs to ("" when no installed program owns it) and a one-line summary in plain English.
/// </summary>
public sealed record StartupItem(StartupSource Source, string Name, string Command, string File, string Publisher, string Summary);
