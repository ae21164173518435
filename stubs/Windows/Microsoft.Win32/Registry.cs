// Stand-in for Windows: the registry's root keys, read from registry.reg in the machine folder.
namespace Microsoft.Win32;

/// <summary>The registry hives callers start from.</summary>
public static class Registry
{
    /// <summary>HKEY_LOCAL_MACHINE: the machine's settings.</summary>
    public static readonly RegistryKey LocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);

    /// <summary>HKEY_CURRENT_USER: the signed-in user's settings.</summary>
    public static readonly RegistryKey CurrentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
}
