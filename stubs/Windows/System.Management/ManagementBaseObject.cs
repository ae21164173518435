// Stand-in for Windows: one WMI instance, read from wmi.json in the machine folder.
using WindowsStandIn;

namespace System.Management;

/// <summary>One instance a WMI query returned, with the properties the query selected.</summary>
public class ManagementBaseObject
{
    private readonly Dictionary<string, object?> _properties;
    private readonly bool _allProperties;

    internal ManagementBaseObject(Dictionary<string, object?> properties, bool allProperties)
    {
        _properties = properties;
        _allProperties = allProperties;
    }

    /// <summary>
    /// The value of a property, named in any case: string, bool, uint, ulong, string[] or uint[] as
    /// wmi.json gives it, or null when the instance has no value for it. Reading a property the
    /// query did not select throws <see cref="ManagementException"/> ("Not found"), as WMI does.
    /// </summary>
    public object? this[string propertyName] =>
        _properties.TryGetValue(propertyName, out var value) ? value
        : _allProperties ? null
        : throw new ManagementException("Not found");
}
