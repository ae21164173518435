namespace RainCleaner.Core.Scanning.Scanners;

/// <summary>
/// The browsers that keep a Chromium profile layout under LocalAppData (<c>User Data\Default</c>,
/// <c>User Data\Profile 1</c>, …), and where each profile keeps its cache.
/// </summary>
internal static class ChromiumProfiles
{
    /// <summary>One Chromium browser: its process name, the name shown, and its User Data folder under LocalAppData.</summary>
    internal sealed record Browser(string ProcessName, string DisplayName, string UserData);

    internal static readonly Browser[] Browsers =
    [
        new("chrome", "Google Chrome", Path.Combine("Google", "Chrome", "User Data")),
        new("msedge", "Microsoft Edge", Path.Combine("Microsoft", "Edge", "User Data")),
        new("brave", "Brave", Path.Combine("BraveSoftware", "Brave-Browser", "User Data")),
        new("vivaldi", "Vivaldi", Path.Combine("Vivaldi", "User Data")),
    ];

    /// <summary>The cache folders that exist, in every profile of <paramref name="browser"/>.</summary>
    internal static IEnumerable<string> CacheFolders(Browser browser, string localAppData)
    {
        string userData = Path.Combine(localAppData, browser.UserData);
        if (!Directory.Exists(userData))
        {
            return [];
        }

        try
        {
            return Directory.EnumerateDirectories(userData)
                .Where(p => Path.GetFileName(p) is "Default" || Path.GetFileName(p).StartsWith("Profile ", StringComparison.Ordinal))
                .SelectMany(p => new[] { Path.Combine(p, "Cache"), Path.Combine(p, "Code Cache") })
                .Where(Directory.Exists)
                .ToList();
        }
        catch (IOException) { return []; }
        catch (UnauthorizedAccessException) { return []; }
    }
}
