// Stand-in for Windows: a WQL query, answered from wmi.json in the machine folder.
namespace System.Management;

/// <summary>A WQL query text, for a <see cref="ManagementObjectSearcher"/> with an explicit scope.</summary>
public class ObjectQuery
{
    /// <summary>The query <paramref name="query"/>, such as <c>SELECT SpecVersion FROM Win32_Tpm</c>.</summary>
    public ObjectQuery(string query) => Text = query;

    /// <summary>The query as given.</summary>
    internal string Text { get; }
}
