// Stand-in for Windows: registry keys, read from and written to registry.reg in the machine folder.
using System.Globalization;
using WindowsStandIn;

namespace Microsoft.Win32;

/// <summary>
/// An open registry key. Every call reads registry.reg afresh, so a key sees changes made since it
/// was opened, by this process or another; a change is written back to the file at once.
/// </summary>
public sealed class RegistryKey : IDisposable
{
    private readonly string _hive;
    private readonly string _path;
    private readonly RegistryView _view;
    private readonly bool _writable;

    private RegistryKey(string hive, string path, RegistryView view, bool writable)
    {
        _hive = hive;
        _path = path;
        _view = view;
        _writable = writable;
    }

    /// <summary>The root key of <paramref name="hKey"/> in <paramref name="view"/>.</summary>
    public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view) => hKey switch
    {
        RegistryHive.LocalMachine => new("HKEY_LOCAL_MACHINE", "", view, true),
        RegistryHive.CurrentUser => new("HKEY_CURRENT_USER", "", view, true),
        _ => throw new ArgumentException($"The stand-in has no hive {hKey}.", nameof(hKey)),
    };

    /// <summary>The subkey <paramref name="name"/> for reading, or null when it does not exist.</summary>
    public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, false);

    /// <summary>The subkey <paramref name="name"/>, writable when asked, or null when it does not exist.</summary>
    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        ArgumentNullException.ThrowIfNull(name);
        var relative = name.Trim('\\');
        var path = _path.Length == 0 ? relative : relative.Length == 0 ? _path : _path + "\\" + relative;
        var key = new RegistryKey(_hive, path, _view, writable);
        return RegFile.Load().Exists(key.FullPath) ? key : null;
    }

    /// <summary>
    /// The value <paramref name="name"/> (null or "" for the default value), or null when there is
    /// none: a string, an int (DWORD), a long (QWORD), a string[] (multi-string), a byte[] (binary),
    /// or an expandable string with its %VARIABLES% expanded.
    /// </summary>
    public object? GetValue(string? name)
    {
        var value = RegFile.Load().Get(FullPath, name ?? "");
        return value?.Data switch
        {
            null => null,
            string text when value.Kind == RegistryValueKind.ExpandString => Environment.ExpandEnvironmentVariables(text),
            string[] list => list.ToArray(),
            byte[] bytes => bytes.ToArray(),
            var data => data,
        };
    }

    /// <summary>The names of this key's values ("" for the default value).</summary>
    public string[] GetValueNames() => RegFile.Load().ValueNames(FullPath);

    /// <summary>The names of the keys directly below this one.</summary>
    public string[] GetSubKeyNames() => RegFile.Load().SubKeyNames(FullPath);

    /// <summary>
    /// Stores <paramref name="value"/> as <paramref name="name"/> with the type
    /// <paramref name="valueKind"/>, and writes registry.reg. Throws
    /// <see cref="UnauthorizedAccessException"/> when the key was not opened writable and
    /// <see cref="ArgumentException"/> when the value does not fit the type.
    /// </summary>
    public void SetValue(string? name, object value, RegistryValueKind valueKind)
    {
        ArgumentNullException.ThrowIfNull(value);
        CheckWritable();
        object data;
        try
        {
            data = valueKind switch
            {
                RegistryValueKind.DWord => value is uint u ? unchecked((int)u) : Convert.ToInt32(value, CultureInfo.InvariantCulture),
                RegistryValueKind.QWord => value is ulong u ? unchecked((long)u) : Convert.ToInt64(value, CultureInfo.InvariantCulture),
                RegistryValueKind.String or RegistryValueKind.ExpandString => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "",
                RegistryValueKind.MultiString => ((string[])value).ToArray(),
                RegistryValueKind.Binary => ((byte[])value).ToArray(),
                _ => throw new ArgumentException($"The stand-in does not store {valueKind} values.", nameof(valueKind)),
            };
        }
        catch (Exception e) when (e is InvalidCastException or FormatException or OverflowException)
        {
            throw new ArgumentException($"The value does not fit the registry type {valueKind}.", nameof(value), e);
        }
        var file = RegFile.Load();
        if (!file.Exists(FullPath)) throw new IOException("The registry key has been deleted.");
        file.Set(FullPath, new(name ?? "", valueKind, data));
        file.Save();
    }

    /// <summary>
    /// Removes the value <paramref name="name"/> and writes registry.reg. A missing value throws
    /// <see cref="ArgumentException"/> only when <paramref name="throwOnMissingValue"/> is true.
    /// </summary>
    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        CheckWritable();
        var file = RegFile.Load();
        if (file.Delete(FullPath, name)) file.Save();
        else if (throwOnMissingValue) throw new ArgumentException("No value exists with that name.", nameof(name));
    }

    /// <summary>Nothing to release; here for the <c>using</c> that callers write.</summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// The key's path in registry.reg, hive included. In the 32-bit view, HKLM\SOFTWARE and what
    /// is below it are read from HKLM\SOFTWARE\WOW6432Node.
    /// </summary>
    private string FullPath
    {
        get
        {
            var path = _path;
            var parts = path.Split('\\');
            if (_view == RegistryView.Registry32 && _hive == "HKEY_LOCAL_MACHINE"
                && parts[0].Equals("SOFTWARE", StringComparison.OrdinalIgnoreCase)
                && !(parts.Length > 1 && parts[1].Equals("WOW6432Node", StringComparison.OrdinalIgnoreCase)))
                path = parts.Length == 1 ? "SOFTWARE\\WOW6432Node" : "SOFTWARE\\WOW6432Node\\" + string.Join('\\', parts[1..]);
            return path.Length == 0 ? _hive : _hive + "\\" + path;
        }
    }

    private void CheckWritable()
    {
        if (!_writable) throw new UnauthorizedAccessException("Cannot write to the registry key.");
    }
}
