using RainCleaner.Core.Knowledge;

namespace RainCleaner.Core.Scanning;

/// <summary>Everything a scanner needs, handed to it rather than reached for.</summary>
public sealed class ScanContext
{
    /// <summary>What was measured about the machine up front.</summary>
    public required MachineProfile Machine { get; init; }

    /// <summary>The library that describes what an item is.</summary>
    public required KnowledgeBase Knowledge { get; init; }

    /// <summary>Cooperative cancellation from the caller.</summary>
    public CancellationToken Cancellation { get; init; }
}

/// <summary>One file or folder a finding would remove, with its size.</summary>
public sealed record ScanTarget(string Path, long Bytes, bool IsDirectory);

/// <summary>One thing a scanner has noticed, already turned into plain facts.</summary>
public sealed class ScanFinding
{
    /// <summary>The library entry that describes this item.</summary>
    public required string KnowledgeId { get; init; }

    /// <summary>How the finding is removed.</summary>
    public required ActionKind Action { get; init; }

    /// <summary>Copied from the library so consumers never need a second lookup.</summary>
    public RiskLevel Risk { get; init; }

    /// <summary>Size of the item on disk. Zero when it could not be measured.</summary>
    public long Bytes { get; init; }

    /// <summary>How many files or rows the item represents.</summary>
    public int ItemCount { get; init; }

    /// <summary>The individual files, when <see cref="Action"/> is DeleteFiles.</summary>
    public IReadOnlyList<ScanTarget> Targets { get; init; } = Array.Empty<ScanTarget>();

    /// <summary>The command line, when <see cref="Action"/> is SystemCommand.</summary>
    public string? Command { get; init; }

    /// <summary>Whether running it needs an elevated process.</summary>
    public bool RequiresAdmin { get; init; }

    /// <summary>
    /// Whether this shows up ticked in the GUI. Finding something never does that
    /// on its own — it is true only for the narrow set of safe items, and even then
    /// it can be unticked.
    /// </summary>
    public bool RecommendedByDefault { get; init; }

    /// <summary>Machine-readable id of whatever stands in the way, if anything ("browser-running").</summary>
    public string? Blocker { get; init; }

    /// <summary>Where the number came from.</summary>
    public required EvidenceTag Evidence { get; init; }

    /// <summary>Optional explanatory note.</summary>
    public string? Notice { get; init; }
}

/// <summary>The whole picture from one scan run.</summary>
public sealed class ScanReport
{
    /// <summary>The machine this was run on.</summary>
    public required MachineProfile Machine { get; init; }

    /// <summary>Everything found, largest first.</summary>
    public required IReadOnlyList<ScanFinding> Findings { get; init; }

    /// <summary>Scanners that failed, with why, so the caller can log it.</summary>
    public IReadOnlyList<string> Failures { get; init; } = Array.Empty<string>();

    /// <summary>Total bytes across all findings, regardless of evidence quality.</summary>
    public long TotalBytes => Findings.Sum(f => f.Bytes);

    /// <summary>Bytes that would be pre-selected before the person has read anything.</summary>
    public long RecommendedBytes => Findings.Where(f => f.RecommendedByDefault).Sum(f => f.Bytes);
}

/// <summary>
/// Runs every scanner that applies to this machine and collects what they found.
/// A scanner that throws is recorded in <see cref="ScanReport.Failures"/> and the
/// run continues — one unreadable directory never loses you the rest of the scan.
/// </summary>
public sealed class ScanEngine
{
    /// <summary>
    /// Scanners run in list order, and that order is also the tie-break for equal-size findings in
    /// the report.
    /// </summary>
    private readonly IReadOnlyList<IScanner> _scanners;
    private readonly KnowledgeBase _knowledge;

    /// <summary>Creates an engine from the full list of scanners it may run.</summary>
    public ScanEngine(IEnumerable<IScanner> scanners, KnowledgeBase knowledge)
    {
        // Copied into a list once, so every call to Run walks the same scanners, even if the
        // caller's sequence is lazy or changes later.
        _scanners = scanners.ToList();
        _knowledge = knowledge;
    }

    /// <summary>Runs every applicable scanner in sequence and assembles one report.</summary>
    public ScanReport Run(MachineProfile machine, CancellationToken cancellation = default)
    {
        // One context is shared by every scanner in this run.
        var context = new ScanContext { Machine = machine, Knowledge = _knowledge, Cancellation = cancellation };
        var findings = new List<ScanFinding>();
        var failures = new List<string>();

        foreach (IScanner scanner in _scanners)
        {
            // Cancellation is checked between scanners. A scanner that ignores the token is only
            // interrupted once it finishes.
            cancellation.ThrowIfCancellationRequested();
            // A scanner that does not apply is skipped silently and leaves no entry in Failures.
            if (!scanner.AppliesTo(machine))
            {
                continue;
            }

            // Scanners yield lazily, so their exceptions are raised while this loop enumerates
            // them. Findings already added from a scanner that later throws stay in the report.
            try
            {
                foreach (ScanFinding finding in scanner.Scan(context))
                {
                    // A finding with no knowledge entry behind it is a programming error,
                    // not a runtime condition. Say so now rather than rendering it later.
                    if (!_knowledge.Has(finding.KnowledgeId))
                    {
                        // This is caught by the general handler below. It ends up as one line in
                        // Failures rather than stopping the whole run.
                        throw new InvalidOperationException(
                            $"Scanner '{scanner.Name}' produced '{finding.KnowledgeId}' with no explanation behind it.");
                    }

                    findings.Add(Adjust(finding, machine));
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation aborts the whole run. This catch must come before the
                // general one, which would otherwise swallow it as a failure.
                throw;
            }
            catch (Exception ex)
            {
                // Only the message is kept, not the exception type or stack trace.
                failures.Add($"{scanner.Name}: {ex.Message}");
            }
        }

        // The sort is stable, so findings of equal size keep scanner order. Zero-byte findings,
        // such as the component store, sort last.
        return new ScanReport
        {
            Machine = machine,
            Findings = findings.OrderByDescending(f => f.Bytes).ToList(),
            Failures = failures
        };
    }

    /// <summary>
    /// This can only clear a recommendation, never add one. For example, a Safe finding that asked
    /// to be ticked but carries "pending-reboot" comes back unticked.
    /// </summary>
    private static ScanFinding Adjust(ScanFinding finding, MachineProfile machine)
    {
        // Nothing is ever pre-selected on an advise-only machine regardless of what the
        // scanner asked for, and the blocked rows are never defaulted on.
        bool recommended = finding.RecommendedByDefault
                           && finding.Risk == RiskLevel.Safe && finding.Blocker is null
                           && !machine.AdviseOnly;

        // When nothing changes, the same instance is returned. Otherwise the finding is rebuilt
        // because its properties are init-only, so any property added to ScanFinding has to be
        // copied here too.
        if (recommended == finding.RecommendedByDefault)
        {
            return finding;
        }

        return new ScanFinding
        {
            KnowledgeId = finding.KnowledgeId,
            Action = finding.Action,
            Risk = finding.Risk,
            Bytes = finding.Bytes,
            ItemCount = finding.ItemCount,
            Targets = finding.Targets,
            Command = finding.Command,
            RequiresAdmin = finding.RequiresAdmin,
            RecommendedByDefault = recommended,
            Blocker = finding.Blocker,
            Evidence = finding.Evidence,
            Notice = finding.Notice
        };
    }
}
