namespace RainCleaner.Core.Scanning;

public enum ActionKind { DeleteFiles, SystemCommand, Advice }

public enum CleanProfile { Quick, Deep, BeforeSale }

/// <summary>One kind of scan over the machine.</summary>
public interface IScanner
{
    string Name { get; }

    /// <summary>
    /// Scan is meant only for machines where this returns true.
    /// </summary>
    bool AppliesTo(MachineProfile machine);

    /// <summary>
    /// The result is an IEnumerable, which may be lazy, so work can run only when it is enumerated.
    /// </summary>
    IEnumerable<ScanFinding> Scan(ScanContext context);
}
