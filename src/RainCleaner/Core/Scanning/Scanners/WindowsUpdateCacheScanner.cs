using Microsoft.Win32;
using RainCleaner.Core.Knowledge;

namespace RainCleaner.Core.Scanning.Scanners;

/// <summary>
/// The files Windows Update downloads to install updates. On a small boot drive
/// this is often one of the biggest items in the report.
///
/// Not recommended by default: deleting what Windows Update still believes it
/// holds can force a re-download of the same gigabytes.
/// </summary>
public sealed class WindowsUpdateCacheScanner : IScanner
{
    /// <inheritdoc />
    public string Name => "windows-update-cache";

    /// <inheritdoc />
    public bool AppliesTo(MachineProfile machine) => true;

    /// <inheritdoc />
    public IEnumerable<ScanFinding> Scan(ScanContext context)
    {
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string folder = Path.Combine(windows, "SoftwareDistribution", "Download");
        // No age filter here, unlike the temp folders: every top-level entry is a target.
        var (targets, bytes, count) = FolderContents.Measure(folder, context.Cancellation);

        if (count == 0)
        {
            yield break;
        }

        // A pending reboot does not hide the finding. It only adds a blocker, which the engine
        // uses to keep it unticked.
        yield return new ScanFinding
        {
            KnowledgeId = "windows.update.cache",
            Action = ActionKind.DeleteFiles,
            Risk = RiskLevel.Mild,
            Bytes = bytes,
            ItemCount = count,
            Targets = targets,
            RequiresAdmin = true,
            RecommendedByDefault = false,
            Blocker = PendingReboot() ? "pending-reboot" : null,
            Evidence = EvidenceTag.Measured
        };
    }

    /// <summary>Whether deleting now would leave an update half-finished. Read, never written.</summary>
    internal static bool PendingReboot()
    {
        try
        {
            using RegistryKey? cbs = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
            // The presence of the key is the whole signal; none of its values are read.
            if (cbs is not null)
            {
                return true;
            }

            using RegistryKey? wu = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
            // Checked only when the servicing key is absent; either key alone is enough.
            return wu is not null;
        }
        catch
        {
            // A missing or unreadable key must never be mistaken for a pending reboot
            // and therefore for a reason not to clean — and equally never a reason to
            // abort the rest of the scan.
            return false;
        }
    }
}
