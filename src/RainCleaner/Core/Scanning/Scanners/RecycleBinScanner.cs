using System.Runtime.InteropServices;
using RainCleaner.Core.Knowledge;

namespace RainCleaner.Core.Scanning.Scanners;

/// <summary>
/// Asks Windows how full the Recycle Bin is. Reported as advice only: what sits in the
/// bin was put there by the person, who may still want it back.
/// </summary>
public sealed class RecycleBinScanner : IScanner
{
    /// <summary>
    /// With CharSet.Unicode the runtime binds the wide-character export, so paths are passed as
    /// UTF-16.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "SHQueryRecycleBin", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

    [DllImport("shell32.dll", EntryPoint = "SHEmptyRecycleBin", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(nint hwnd, string? pszRootPath, uint dwFlags);

    /// <inheritdoc />
    public string Name => "recycle-bin";

    /// <inheritdoc />
    public bool AppliesTo(MachineProfile machine) => machine.Kind != MachineKind.Server;

    /// <inheritdoc />
    public IEnumerable<ScanFinding> Scan(ScanContext context)
    {
        // A failed query and an empty bin both produce no finding. A failed query is not reported
        // as a scanner failure.
        if (!TryQuery(out long bytes, out long items) || items == 0)
        {
            yield break;
        }

        // The item count is clamped to int.MaxValue so the narrowing cast cannot wrap to a
        // negative number.
        yield return new ScanFinding
        {
            KnowledgeId = "recycle.bin",
            Action = ActionKind.Advice,
            Risk = RiskLevel.Considered,
            Bytes = bytes,
            ItemCount = (int)Math.Min(items, int.MaxValue),
            RecommendedByDefault = false,
            Evidence = EvidenceTag.FromWindows
        };
    }

    /// <summary>Reads the size and item count of the Recycle Bin across all drives.</summary>
    public static bool TryQuery(out long bytes, out long items)
    {
        bytes = 0;
        items = 0;
        try
        {
            // cbSize has to carry the structure's size before the call, or the query is rejected.
            var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
            // Zero means success. A null root asks about the bins on all drives.
            if (SHQueryRecycleBin(null, ref info) != 0)
            {
                return false;
            }

            bytes = info.i64Size;
            items = info.i64NumItems;
            return true;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <summary>Empties the Recycle Bin on all drives without confirmation, progress UI or sound.</summary>
    public static bool Empty() => SHEmptyRecycleBin(IntPtr.Zero, null, 7u) == 0;

    /// <summary>
    /// shellapi.h packs this struct to 20 bytes only in 32-bit builds; in 64-bit ones the 64-bit
    /// fields sit at offsets 8 and 16, giving 24. A pointer-sized cbSize with Pack = 4 yields both:
    /// its upper half fills the 64-bit padding with zero, and on little-endian Windows the DWORD
    /// cbSize still reads the size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct SHQUERYRBINFO
    {
        public nint cbSize;
        public long i64Size;
        public long i64NumItems;
    }
}
