// Stand-in for Windows: finds the machine folder (named by WINDOWS_STANDIN) that the stand-in reads
// instead of a real PC.
namespace WindowsStandIn;

/// <summary>The folder holding the stand-in PC's data files (wmi.json, registry.reg, events.json).</summary>
internal static class MachineFolder
{
    /// <summary>The environment variable naming the machine folder.</summary>
    public const string Variable = "WINDOWS_STANDIN";

    /// <summary>
    /// The full path of <paramref name="fileName"/> in the machine folder. The variable is read on
    /// every call, so a test can point it at a folder of its own. Throws
    /// <see cref="DirectoryNotFoundException"/> when the variable is unset or the folder is missing.
    /// </summary>
    public static string File(string fileName)
    {
        var root = Environment.GetEnvironmentVariable(Variable);
        if (string.IsNullOrWhiteSpace(root))
            throw new DirectoryNotFoundException($"{Variable} is not set, so there is no machine folder to read.");
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException($"The machine folder '{root}' named by {Variable} does not exist.");
        return Path.Combine(root, fileName);
    }

    /// <summary>
    /// A path of the sample PC under <c>C:\Windows\</c> (as WMI reports driver files) as the path of
    /// that file in the machine folder's <c>Windows</c> folder on this machine; any other value as it is.
    /// </summary>
    public static object? MapPath(object? value) =>
        value is string s && s.Length > 11 && s.StartsWith(@"C:\Windows\", StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(File("Windows"), s[11..].Replace('\\', '/'))
            : value;
}
