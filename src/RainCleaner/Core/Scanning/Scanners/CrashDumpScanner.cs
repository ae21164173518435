using RainCleaner.Core.Knowledge;

namespace RainCleaner.Core.Scanning.Scanners;

/// <summary>
/// Crash dumps: the minidump folder, the full memory dump and archived error reports.
/// Not recommended by default, because a recent dump may still be needed to diagnose
/// the fault that produced it.
///
/// The memory dump is listed as its own target, not bundled with the folders, so a
/// reader can see a large file named on its own.
/// </summary>
public sealed class CrashDumpScanner : IScanner
{
    /// <summary>How recent a dump must be to count as fresh crash evidence.</summary>
    public static readonly TimeSpan CrashEvidenceWindow = TimeSpan.FromDays(14);

    /// <summary>How many of these targets were modified on or after <paramref name="since"/>.</summary>
    internal static int RecentCount(IEnumerable<ScanTarget> targets, DateTime since)
    {
        // Uses the timestamps at the time of the call, not at measurement. File.GetLastWriteTime
        // returns a fixed early date for a missing file instead of throwing, so such a target
        // falls outside the window.
        int n = 0;
        foreach (ScanTarget target in targets)
        {
            try
            {
                DateTime modified = target.IsDirectory ? Directory.GetLastWriteTime(target.Path) : File.GetLastWriteTime(target.Path);
                // On or after the cutoff counts. With a 14-day window and a scan at noon, anything
                // written since noon 14 days earlier is recent.
                if (modified >= since)
                {
                    n++;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return n;
    }

    /// <inheritdoc />
    public string Name => "crash-dumps";

    /// <inheritdoc />
    public bool AppliesTo(MachineProfile machine) => true;

    /// <inheritdoc />
    public IEnumerable<ScanFinding> Scan(ScanContext context)
    {
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var targets = new List<ScanTarget>();
        long bytes = 0;
        int count = 0;

        // No age filter: recent dumps are targets too. The window only shapes the notice.
        var (minidumps, dumpBytes, dumpCount) = FolderContents.Measure(Path.Combine(windows, "Minidump"), context.Cancellation);
        targets.AddRange(minidumps);
        bytes += dumpBytes;
        count += dumpCount;

        string memoryDump = Path.Combine(windows, "MEMORY.DMP");
        // The full memory dump is a single file in the Windows folder, added as one target of its
        // own.
        if (File.Exists(memoryDump))
        {
            try
            {
                long size = new FileInfo(memoryDump).Length;
                targets.Add(new ScanTarget(memoryDump, size, false));
                bytes += size;
                count++;
            }
            catch (IOException) { }
        }

        string reports = Path.Combine(common, "Microsoft", "Windows", "WER", "ReportArchive");
        // Archived error reports are counted at top level, so each report folder is one item.
        var (archivedReports, reportBytes, reportCount) = FolderContents.Measure(reports, context.Cancellation);
        targets.AddRange(archivedReports);
        bytes += reportBytes;
        count += reportCount;

        // No minidumps, no memory dump and no archived reports means no finding.
        if (count == 0)
        {
            yield break;
        }

        // Recent dumps are flagged in the notice so the reader knows fresh crash
        // evidence is among the targets.
        int recent = RecentCount(targets, DateTime.Now - CrashEvidenceWindow);

        // For example, three recent targets give "crash-evidence:3". The notice never changes
        // whether the finding is ticked.
        yield return new ScanFinding
        {
            Notice = recent > 0 ? $"crash-evidence:{recent}" : null,
            KnowledgeId = "crash.dumps",
            Action = ActionKind.DeleteFiles,
            Risk = RiskLevel.Mild,
            Bytes = bytes,
            ItemCount = count,
            Targets = targets,
            RequiresAdmin = true,
            RecommendedByDefault = false,
            Evidence = EvidenceTag.Measured
        };
    }
}
