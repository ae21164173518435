// Stand-in for Windows: WMI query options; the machine folder's wmi.json answers at once.
namespace System.Management;

/// <summary>How a WMI search runs.</summary>
public class EnumerationOptions
{
    /// <summary>How long a search may take; kept for callers that bound it, unlimited by default.</summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.MaxValue;
}
