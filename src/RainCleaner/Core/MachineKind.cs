namespace RainCleaner.Core;

/// <summary>
/// Four machine kinds; an unset MachineKind value is Desktop.
/// </summary>
public enum MachineKind { Desktop, Laptop, Server, VirtualMachine }
