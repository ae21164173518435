// Stand-in for Windows: WMI queries, answered from wmi.json in the machine folder.
using WindowsStandIn;

namespace System.Management;

/// <summary>Runs one WQL query against WMI (here, wmi.json in the machine folder).</summary>
public class ManagementObjectSearcher : IDisposable
{
    private readonly string? _scope;
    private readonly string _query;

    /// <summary>A query in the default namespace, <c>root\cimv2</c>.</summary>
    public ManagementObjectSearcher(string queryString) => _query = queryString;

    /// <summary>A query in the namespace <paramref name="scope"/>, for example <c>root\wmi</c> or <c>\\.\root\wmi</c>.</summary>
    public ManagementObjectSearcher(string scope, string queryString)
    {
        _scope = scope;
        _query = queryString;
    }

    /// <summary>A query in the namespace of <paramref name="scope"/>.</summary>
    public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
    {
        _scope = scope.PathText;
        _query = query.Text;
    }

    /// <summary>How the query runs; its timeout is kept but the stand-in answers at once.</summary>
    public EnumerationOptions Options { get; set; } = new();

    /// <summary>
    /// The instances the query selects. A class the machine has none of gives an empty collection;
    /// a bad query or an unreadable wmi.json throws <see cref="ManagementException"/>.
    /// </summary>
    public ManagementObjectCollection Get() => new(WmiStore.Query(_scope, _query));

    /// <summary>Nothing to release; here for the <c>using</c> that callers write.</summary>
    public void Dispose()
    {
    }
}
