// Stand-in for Windows: one WMI instance, read from wmi.json in the machine folder.
namespace System.Management;

/// <summary>One instance a WMI query returned; what the searcher's collection holds.</summary>
public class ManagementObject : ManagementBaseObject
{
    internal ManagementObject(Dictionary<string, object?> properties, bool allProperties)
        : base(properties, allProperties)
    {
    }
}
