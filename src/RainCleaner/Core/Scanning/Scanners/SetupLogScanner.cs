using RainCleaner.Core.Knowledge;

namespace RainCleaner.Core.Scanning.Scanners;

/// <summary>
/// Windows writes a detailed log for every component change, every servicing
/// operation and every feature install, and keeps them forever. Most of it is never
/// read again, but anything from the last week is left alone: this is also the first
/// thing asked for when something goes wrong after an update.
/// </summary>
public sealed class SetupLogScanner : IScanner
{
    /// <inheritdoc />
    public string Name => "setup-logs";

    /// <inheritdoc />
    public bool AppliesTo(MachineProfile machine) => true;

    /// <inheritdoc />
    public IEnumerable<ScanFinding> Scan(ScanContext context)
    {
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string[] folders =
        {
            Path.Combine(windows, "Logs", "CBS"),
            Path.Combine(windows, "Panther")
        };

        var targets = new List<ScanTarget>();
        long bytes = 0;
        int count = 0;

        // Both folders feed one finding. A folder that is missing simply contributes nothing.
        foreach (string folder in folders)
        {
            // A seven-day window, longer than the one day used for temp files, keeps the latest
            // week of logs.
            var (found, total, n) = FolderContents.Measure(
                folder, context.Cancellation, olderThan: TimeSpan.FromDays(7));
            targets.AddRange(found);
            bytes += total;
            count += n;
        }

        if (count == 0)
        {
            yield break;
        }

        yield return new ScanFinding
        {
            KnowledgeId = "setup.logs",
            Action = ActionKind.DeleteFiles,
            Risk = RiskLevel.Safe,
            Bytes = bytes,
            ItemCount = count,
            Targets = targets,
            RequiresAdmin = true,
            RecommendedByDefault = true,
            Evidence = EvidenceTag.Measured
        };
    }
}
