// Stand-in for Windows: the registry value types that registry.reg in the machine folder holds.
namespace Microsoft.Win32;

/// <summary>The type of a registry value.</summary>
public enum RegistryValueKind
{
    /// <summary>REG_SZ, a string ("text" in a .reg file).</summary>
    String = 1,

    /// <summary>REG_EXPAND_SZ, a string with %VARIABLES% (hex(2): in a .reg file).</summary>
    ExpandString = 2,

    /// <summary>REG_BINARY, bytes (hex: in a .reg file).</summary>
    Binary = 3,

    /// <summary>REG_DWORD, a 32-bit number read as int (dword: in a .reg file).</summary>
    DWord = 4,

    /// <summary>REG_MULTI_SZ, a list of strings (hex(7): in a .reg file).</summary>
    MultiString = 7,

    /// <summary>REG_QWORD, a 64-bit number read as long (hex(b): or qword: in a .reg file).</summary>
    QWord = 11,
}
