/*
 * Measures the top-level entries of the Delivery Optimization folder under the Windows directory
 * and yields one safe, pre-ticked deletion finding for them, or nothing when there is nothing to
 * delete.
 */
using RainCleaner.Core.Knowledge;

namespace RainCleaner.Core.Scanning.Scanners;

/// <summary>
/// The peer-to-peer delivery cache is never what keeps an update
/// alive — it exists purely to speed up downloads.
/// </summary>
public sealed class DeliveryOptimizationScanner : IScanner
{
    /// <inheritdoc />
    public string Name => "delivery-optimization";

    /// <inheritdoc />
    public bool AppliesTo(MachineProfile machine) => true;

    /// <inheritdoc />
    public IEnumerable<ScanFinding> Scan(ScanContext context)
    {
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string folder = Path.Combine(windows, "SoftwareDistribution", "DeliveryOptimization");
        var (targets, bytes, count) = FolderContents.Measure(folder, context.Cancellation);
        // Zero also covers a missing or unlistable folder, for which Measure returns empty
        // results.
        if (count == 0)
        {
            yield break;
        }

        // The engine's Adjust step still unticks this on advise-only machines.
        yield return new ScanFinding
        {
            KnowledgeId = "delivery.optimization",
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
