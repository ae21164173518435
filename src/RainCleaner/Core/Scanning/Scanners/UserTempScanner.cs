using RainCleaner.Core.Knowledge;

namespace RainCleaner.Core.Scanning.Scanners;

/// <summary>
/// The current user's own temp folder. Running programs rewrite files here constantly,
/// so anything touched inside the last day is left alone — deleting those is what makes
/// an application fail mid-task rather than free space.
/// </summary>
public sealed class UserTempScanner : IScanner
{
    /// <inheritdoc />
    public string Name => "user-temp";

    /// <inheritdoc />
    public bool AppliesTo(MachineProfile machine) => true;

    /// <inheritdoc />
    public IEnumerable<ScanFinding> Scan(ScanContext context)
    {
        // This follows the TMP and TEMP settings of the running process, so an elevated or
        // other-account run sees that account's folder.
        string folder = Path.GetTempPath();
        // Top level only. A subfolder counts as one item with its whole size, and is judged only
        // by its own write time.
        var (targets, bytes, count) = FolderContents.Measure(
            folder, context.Cancellation, olderThan: TimeSpan.FromDays(1));

        // Tested on count rather than bytes, so old empty files still produce a finding.
        if (count == 0)
        {
            yield break;
        }

        yield return new ScanFinding
        {
            KnowledgeId = "temp.user",
            Action = ActionKind.DeleteFiles,
            Risk = RiskLevel.Safe,
            Bytes = bytes,
            ItemCount = count,
            Targets = targets,
            RecommendedByDefault = true,
            Evidence = EvidenceTag.Measured
        };
    }
}

/// <summary>
/// The machine-wide temp folder. Anything touched inside the last day is left alone.
/// </summary>
public sealed class WindowsTempScanner : IScanner
{
    /// <inheritdoc />
    public string Name => "windows-temp";

    /// <inheritdoc />
    public bool AppliesTo(MachineProfile machine) => true;

    /// <inheritdoc />
    public IEnumerable<ScanFinding> Scan(ScanContext context)
    {
        // The machine-wide folder under the Windows directory; its finding is marked as needing
        // elevation.
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
        // The same one-day rule as the user temp folder.
        var (targets, bytes, count) = FolderContents.Measure(
            folder, context.Cancellation, olderThan: TimeSpan.FromDays(1));

        if (count == 0)
        {
            yield break;
        }

        yield return new ScanFinding
        {
            KnowledgeId = "temp.system",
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
