namespace RainCleaner.Core.Startup;

/// <summary>
/// Where a startup item is registered. RegistryMachine32 is kept separate from RegistryMachine, and
/// likewise for RunOnce; ScheduledTask is a task that runs at logon or boot, Service one that starts
/// automatically and is running.
/// </summary>
public enum StartupSource { RegistryUser, RegistryMachine, RegistryMachine32, FolderUser, FolderCommon, RunOnceUser, RunOnceMachine, RunOnceMachine32, ScheduledTask, Service }
