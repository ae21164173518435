namespace RainCleaner.Core.Startup;

/// <summary>
/// RegistryMachine32 is kept separate from RegistryMachine.
/// </summary>
public enum StartupSource { RegistryUser, RegistryMachine, RegistryMachine32, FolderUser, FolderCommon }
