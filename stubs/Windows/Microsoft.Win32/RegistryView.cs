// Stand-in for Windows: 32- and 64-bit registry views over registry.reg in the machine folder.
namespace Microsoft.Win32;

/// <summary>Which view of the registry to open; the 32-bit view of HKLM\SOFTWARE is its WOW6432Node.</summary>
public enum RegistryView
{
    /// <summary>The view of the running process: 64-bit here.</summary>
    Default = 0,

    /// <summary>The 64-bit view.</summary>
    Registry64 = 0x100,

    /// <summary>The 32-bit view: HKLM\SOFTWARE\X reads HKLM\SOFTWARE\WOW6432Node\X.</summary>
    Registry32 = 0x200,
}
