// Stand-in for Windows: the result of a WMI query, read from wmi.json in the machine folder.
using System.Collections;

namespace System.Management;

/// <summary>The instances a <see cref="ManagementObjectSearcher"/> found.</summary>
public class ManagementObjectCollection : IEnumerable, IDisposable
{
    private readonly List<ManagementBaseObject> _instances;

    internal ManagementObjectCollection(List<ManagementBaseObject> instances) => _instances = instances;

    /// <summary>Walks the instances in the order wmi.json lists them.</summary>
    public IEnumerator<ManagementBaseObject> GetEnumerator() => _instances.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>Nothing to release; here for the <c>using</c> that callers write.</summary>
    public void Dispose()
    {
    }
}
