// Stand-in for Windows: a WMI namespace, looked up in wmi.json in the machine folder.
namespace System.Management;

/// <summary>The WMI namespace a search runs in, such as <c>\\.\root\CIMV2\Security\MicrosoftTpm</c>.</summary>
public class ManagementScope
{
    /// <summary>The namespace at <paramref name="path"/>; a <c>\\.\</c> prefix and the case do not matter.</summary>
    public ManagementScope(string path) => PathText = path;

    /// <summary>The namespace path as given.</summary>
    internal string PathText { get; }
}
