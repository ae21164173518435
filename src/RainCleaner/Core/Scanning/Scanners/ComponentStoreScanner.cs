using RainCleaner.Core.Knowledge;

namespace RainCleaner.Core.Scanning.Scanners;

/// <summary>
/// Superseded versions of Windows components. Done through the operating system's
/// own tool rather than by deleting folders under WinSxS, which Windows itself
/// forbids and which would leave the servicing stack believing the files were there.
/// </summary>
public sealed class ComponentStoreScanner : IScanner
{
    /// <inheritdoc />
    public string Name => "component-store";

    /// <inheritdoc />
    public bool AppliesTo(MachineProfile machine) => true;

    /// <inheritdoc />
    public IEnumerable<ScanFinding> Scan(ScanContext context)
    {
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string store = Path.Combine(windows, "WinSxS");
        // The existence of WinSxS is the only check; its size is never measured.
        if (!Directory.Exists(store))
        {
            yield break;
        }

        // Zero bytes with no evidence means no size is claimed. The finding adds nothing to the
        // totals and sorts last.
        yield return new ScanFinding
        {
            KnowledgeId = "component.store",
            Action = ActionKind.SystemCommand,
            Risk = RiskLevel.Mild,
            Bytes = 0,
            ItemCount = 1,
            Command = "dism.exe /Online /Cleanup-Image /StartComponentCleanup",
            RequiresAdmin = true,
            RecommendedByDefault = false,
            Evidence = EvidenceTag.None
        };
    }
}
