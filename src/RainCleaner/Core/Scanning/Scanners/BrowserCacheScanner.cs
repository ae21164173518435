using RainCleaner.Core.Knowledge;

namespace RainCleaner.Core.Scanning.Scanners;

/// <summary>
/// Finds the cache folders of every browser that is installed — Chrome, Edge, Brave,
/// Vivaldi and Opera — and of Firefox. Measured, never recommended by default: it
/// finds every profile rather than the one in use, deletes only cache so history and
/// logins survive, and marks the finding as blocked while a browser is open.
/// </summary>
public sealed class BrowserCacheScanner : IScanner
{
    // Opera is the one that is not a plain Chromium profile layout: its cache sits
    // directly under the install folder, with no User Data and no named profiles,
    // so it cannot go through the shared Chromium discovery code.
    private static readonly string OperaCache = Path.Combine("Opera Software", "Opera Stable", "Cache");

    /// <inheritdoc />
    public string Name => "browser-cache";

    /// <inheritdoc />
    public bool AppliesTo(MachineProfile machine) => machine.Kind != MachineKind.Server;

    /// <inheritdoc />
    public IEnumerable<ScanFinding> Scan(ScanContext context)
    {
        // Both folders are resolved for the account the scan runs under, not for every user on the
        // machine.
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        var targets = new List<ScanTarget>();
        long bytes = 0;
        var running = new List<string>();

        // Chrome, Edge, Brave and Vivaldi all keep their cache in per-profile folders
        // under LocalAppData.
        foreach (ChromiumProfiles.Browser browser in ChromiumProfiles.Browsers)
        {
            // Checked once per browser, before its profiles. Any process with that name counts as
            // running.
            bool isRunning = System.Diagnostics.Process.GetProcessesByName(browser.ProcessName).Length > 0;

            foreach (string folder in ChromiumProfiles.CacheFolders(browser, local))
            {
                AddFolder(folder, browser.DisplayName, isRunning, context, targets, ref bytes, running);
            }
        }

        // Opera, which the Chromium table above cannot describe. Its cache is looked
        // for under LocalAppData first, then under RoamingAppData.
        string operaCache = Path.Combine(local, OperaCache);
        // Roaming is used only when there is no Local folder, so the same cache is never counted
        // twice.
        if (!Directory.Exists(operaCache))
        {
            operaCache = Path.Combine(roaming, OperaCache);
        }
        if (Directory.Exists(operaCache))
        {
            AddFolder(operaCache, "Opera", System.Diagnostics.Process.GetProcessesByName("opera").Length > 0, context, targets, ref bytes, running);
        }

        // Firefox keeps a profile per folder under RoamingAppData but its cache2 folder is in LocalAppData.
        AddFirefox(roaming, local, context, targets, ref bytes, running);

        // Nothing measured means no finding, and so no blocker either.
        if (targets.Count == 0)
        {
            yield break;
        }

        // The blocker lists names in discovery order, e.g. "browser-running:Opera, Mozilla
        // Firefox" when both are open.
        yield return new ScanFinding
        {
            KnowledgeId = "browser.cache",
            Action = ActionKind.DeleteFiles,
            Risk = RiskLevel.Mild,
            Bytes = bytes,
            ItemCount = targets.Count,
            Targets = targets,
            RecommendedByDefault = false,
            Blocker = running.Count > 0 ? "browser-running:" + string.Join(", ", running) : null,
            Evidence = EvidenceTag.Measured
        };
    }

    private static void AddFolder(string folder, string displayName, bool isRunning, ScanContext context,
                                  List<ScanTarget> targets, ref long bytes, List<string> running)
    {
        // The count from Measure is not used; ItemCount comes from the number of targets instead.
        var (found, total, _) = FolderContents.Measure(folder, context.Cancellation);
        // A folder that measures zero adds no targets and does not mark its browser as running.
        if (total == 0)
        {
            return;
        }

        targets.AddRange(found);
        bytes += total;

        // A browser that is open keeps rewriting its cache, so the measured number is
        // wrong by the time anything is deleted. A browser that is open now blocks the
        // whole finding.
        if (isRunning && !running.Contains(displayName))
        {
            // Each browser is listed once, however many of its profiles hold cache.
            running.Add(displayName);
        }
    }

    private static void AddFirefox(string roamingAppData, string localAppData, ScanContext context,
        List<ScanTarget> targets, ref long bytes, List<string> running)
    {
        string profiles = Path.Combine(localAppData, "Mozilla", "Firefox", "Profiles");
        // Without a profiles folder, Firefox adds nothing and its process is never checked.
        if (!Directory.Exists(profiles))
        {
            return;
        }

        bool firefoxRunning = System.Diagnostics.Process.GetProcessesByName("firefox").Length > 0;

        foreach (string profile in Directory.EnumerateDirectories(profiles))
        {
            string cache = Path.Combine(profile, "cache2");
            if (!Directory.Exists(cache))
            {
                continue;
            }

            // Here there is no zero-size check, so a running Firefox marks the finding blocked
            // even when its cache2 measures zero.
            var (found, total, _) = FolderContents.Measure(cache, context.Cancellation);
            targets.AddRange(found);
            bytes += total;

            if (firefoxRunning && !running.Contains("Mozilla Firefox"))
            {
                running.Add("Mozilla Firefox");
            }
        }
    }
}
