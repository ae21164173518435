// Stand-in for Windows: the registry hives in registry.reg in the machine folder.
namespace Microsoft.Win32;

/// <summary>A top-level registry key, for <see cref="RegistryKey.OpenBaseKey"/>.</summary>
public enum RegistryHive
{
    /// <summary>HKEY_CURRENT_USER.</summary>
    CurrentUser = unchecked((int)0x80000001),

    /// <summary>HKEY_LOCAL_MACHINE.</summary>
    LocalMachine = unchecked((int)0x80000002),
}
