// Stand-in for Windows: WMI's repository, read from wmi.json in the machine folder.
using System.Management;
using System.Text.Json;

namespace WindowsStandIn;

/// <summary>
/// Answers WQL from <c>wmi.json</c>: an object whose keys are WMI namespaces (for example
/// <c>root\cimv2</c>, <c>root\wmi</c>), each an object whose keys are class names, each an array of
/// instances, each an object of property values:
/// <c>{ "root\\cimv2": { "Win32_PnPEntity": [ { "Name": "Mouse", "ConfigManagerErrorCode": 0 } ] } }</c>.
/// Namespaces, classes and properties match without regard to case; values are typed as
/// <see cref="JsonValues.ToClr"/> says.
/// </summary>
internal static class WmiStore
{
    /// <summary>The namespace a query runs in when it names none.</summary>
    public const string DefaultScope = @"root\cimv2";

    /// <summary>
    /// A namespace path in one spelling: no <c>\\machine\</c> prefix, backslashes, lower case, and
    /// <c>root\cimv2</c> when empty.
    /// </summary>
    public static string NormaliseScope(string? scope)
    {
        var s = (scope ?? "").Trim().Replace('/', '\\');
        if (s.StartsWith(@"\\", StringComparison.Ordinal))
        {
            var end = s.IndexOf('\\', 2);
            s = end < 0 ? "" : s[(end + 1)..];
        }
        s = s.Trim('\\').ToLowerInvariant();
        return s.Length == 0 ? DefaultScope : s;
    }

    /// <summary>
    /// The instances that <paramref name="wql"/> selects in <paramref name="scope"/>. A namespace or
    /// class that wmi.json does not have gives no instances; a bad query, a missing machine folder
    /// or wmi.json, or a wmi.json of the wrong shape throws <see cref="ManagementException"/>.
    /// </summary>
    public static List<ManagementBaseObject> Query(string? scope, string wql)
    {
        Wql query;
        try { query = Wql.Parse(wql); }
        catch (FormatException e) { throw new ManagementException($"Invalid query: {e.Message}"); }

        using var doc = Load();
        var wanted = NormaliseScope(scope);
        var found = new List<ManagementBaseObject>();
        try
        {
            foreach (var space in doc.RootElement.EnumerateObject())
            {
                if (NormaliseScope(space.Name) != wanted) continue;
                foreach (var cls in space.Value.EnumerateObject())
                {
                    if (!string.Equals(cls.Name, query.ClassName, StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (var instance in cls.Value.EnumerateArray())
                    {
                        var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                        foreach (var p in instance.EnumerateObject()) row[p.Name] = MachineFolder.MapPath(JsonValues.ToClr(p.Value));
                        if (!query.Where(name => row.GetValueOrDefault(name))) continue;
                        var selected = query.Properties is null
                            ? row
                            : query.Properties.Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToDictionary(n => n, row.GetValueOrDefault, StringComparer.OrdinalIgnoreCase);
                        found.Add(new ManagementObject(selected, allProperties: query.Properties is null));
                    }
                }
            }
        }
        catch (Exception e) when (e is InvalidOperationException or InvalidDataException)
        {
            throw new ManagementException($"wmi.json is not namespaces of classes of instance arrays: {e.Message}");
        }
        return found;
    }

    private static JsonDocument Load()
    {
        string path;
        try { path = MachineFolder.File("wmi.json"); }
        catch (DirectoryNotFoundException e) { throw new ManagementException(e.Message); }
        if (!File.Exists(path)) throw new ManagementException($"WMI is not available: there is no {path}.");
        try { return JsonDocument.Parse(File.ReadAllText(path), JsonValues.Options); }
        catch (JsonException e) { throw new ManagementException($"{path} could not be read: {e.Message}"); }
    }
}
