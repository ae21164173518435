using RainCleaner.Core.Knowledge;

namespace RainCleaner.Core.Scanning.Scanners;

/// <summary>
/// hiberfil.sys is the hibernation image: sized from installed memory and owned
/// by the OS, so a plain delete is refused. What actually frees it
/// is turning hibernation off, which also removes the "Hibernate" entry from the power menu
/// and disables fast startup.
/// </summary>
public sealed class HibernationFileScanner : IScanner
{
    /// <inheritdoc />
    public string Name => "hibernation-file";

    /// <inheritdoc />
    public bool AppliesTo(MachineProfile machine) => machine.Kind is MachineKind.Desktop or MachineKind.Server;

    /// <inheritdoc />
    public IEnumerable<ScanFinding> Scan(ScanContext context)
    {
        // The root of the drive that holds the system folder. The fallback applies only if no root
        // can be taken from that path.
        string drive = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
        string file = Path.Combine(drive, "hiberfil.sys");

        long bytes;
        bool estimated = false;
        try
        {
            // No file here is taken to mean hibernation is off, so there is nothing to report.
            if (!File.Exists(file))
            {
                yield break;
            }

            bytes = new FileInfo(file).Length;
        }
        catch (IOException)
        {
            yield break;
        }
        catch (UnauthorizedAccessException)
        {
            // The file is system-owned; without elevation its size cannot be read, but
            // when hibernation is on it is predictably about 40% of installed memory.
            bytes = (long)(context.Machine.TotalMemoryBytes * 0.4);
            // For example, 16 GiB of memory is reported as about 6.4 GiB and tagged as estimated
            // rather than measured.
            estimated = true;
        }

        yield return new ScanFinding
        {
            KnowledgeId = "hibernation.file",
            Action = ActionKind.SystemCommand,
            Risk = RiskLevel.Considered,
            Bytes = bytes,
            ItemCount = 1,
            Command = "powercfg.exe /hibernate off",
            RequiresAdmin = true,
            RecommendedByDefault = false,
            Evidence = estimated ? EvidenceTag.Estimated(EvidenceSourceKind.WindowsApi) : EvidenceTag.Measured
        };
    }
}
