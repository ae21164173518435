using System.Runtime.InteropServices;

namespace BridaZo.App.Tools;

public static partial class SignatureCheck
{
    /// <summary>
    /// The system catalog that lists the file's hash, or null: with <paramref name="sha256"/> the
    /// SHA-256 catalogs, otherwise the legacy SHA-1 ones.
    /// </summary>
    private static string? Lookup(bool sha256, ref FileRef file)
    {
        IntPtr ctx;
        var acquired = sha256
            ? CryptCATAdminAcquireContext2(out ctx, IntPtr.Zero, "SHA256", IntPtr.Zero, 0)
            : CryptCATAdminAcquireContext(out ctx, IntPtr.Zero, 0);
        if (!acquired) return null;
        try
        {
            // The first call only asks for the size of the hash.
            uint cb = 0;
            _ = sha256 ? CryptCATAdminCalcHashFromFileHandle2(ctx, file.fh, ref cb, null!, 0)
                       : CryptCATAdminCalcHashFromFileHandle(file.fh, ref cb, null!, 0);
            if (cb == 0) return null;
            var hash = new byte[cb];
            var hashed = sha256 ? CryptCATAdminCalcHashFromFileHandle2(ctx, file.fh, ref cb, hash, 0)
                                : CryptCATAdminCalcHashFromFileHandle(file.fh, ref cb, hash, 0);
            if (!hashed) return null;

            var prev = IntPtr.Zero;
            var cat = CryptCATAdminEnumCatalogFromHash(ctx, hash, cb, 0, ref prev);
            if (cat == IntPtr.Zero) return null;
            try
            {
                var info = new CATALOG_INFO { cbStruct = (uint)Marshal.SizeOf<CATALOG_INFO>() };
                return CryptCATCatalogInfoFromContext(cat, ref info, 0) ? info.wszCatalogFile : null;
            }
            finally { CryptCATAdminReleaseCatalogContext(ctx, cat, 0); }
        }
        finally { CryptCATAdminReleaseContext(ctx, 0); }
    }
}
