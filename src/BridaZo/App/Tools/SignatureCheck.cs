/*
 * Classifies a file as Embedded, Catalog, Unsigned or Unknown. Check first asks Verify, which
 * calls WinVerifyTrust on the path with no UI, and reads the signer only when that succeeds.
 * Otherwise CatalogOf opens the file and hands its handle to Lookup. The private structs mirror
 * the native layouts passed to wintrust.dll.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace BridaZo.App.Tools;

// Embedded Authenticode signatures are not the only evidence that a file is signed:
// many Windows files are signed through a system catalog instead. Ask WinVerifyTrust
// about the file's own signature first, and only then look the file up in the catalogs.

public static partial class SignatureCheck
{
    /// <summary>
    /// Verify copies this into a local before use, because a readonly field cannot be passed by
    /// ref.
    /// </summary>
    private static readonly Guid Action = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Verify treats only a return of 0 as a valid signature.
    /// </summary>
    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WINTRUST_DATA data);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminAcquireContext(out IntPtr ctx, IntPtr subsystem, uint flags);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptCATAdminAcquireContext2(out IntPtr ctx, IntPtr subsystem, string hashAlg, IntPtr policy, uint flags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr ctx, IntPtr file, ref uint cb, byte[] hash, uint flags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminReleaseContext(IntPtr ctx, uint flags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminCalcHashFromFileHandle(IntPtr file, ref uint cb, byte[] hash, uint flags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr ctx, byte[] hash, uint cb, uint flags, ref IntPtr prev);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminReleaseCatalogContext(IntPtr ctx, IntPtr cat, uint flags);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptCATCatalogInfoFromContext(IntPtr cat, ref CATALOG_INFO info, uint flags);

    // Check a file with no side effect. status is Embedded, Catalog, Unsigned or Unknown; signer is the embedded signer's name, or "Windows catalog".
    public static (string status, string signer) Check(string file)
    {
        // Embedded is tested first, so a file with both kinds reports Embedded. If CatalogOf
        // cannot open the file, the exception lands in this catch and the result is Unknown, not
        // Unsigned.
        try
        {
            if (Verify(file)) return ("Embedded", SignerOf(file));
            var cat = CatalogOf(file);
            return cat != null ? ("Catalog", "Windows catalog") : ("Unsigned", "");
        }
        catch { return ("Unknown", ""); }
    }

    /// <summary>
    /// Takes the embedded signer's simple name and falls back to the full Subject. Any failure
    /// gives "", so Embedded can come with an empty signer.
    /// </summary>
    private static string SignerOf(string file)
    {
        try
        {
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
            var name = cert.GetNameInfo(X509NameType.SimpleName, false);
            return string.IsNullOrWhiteSpace(name) ? cert.Subject : name;
        }
        catch { return ""; }
    }

    private static bool Verify(string file)
    {
        // WINTRUST_DATA holds only a pointer to the file info, so the file info is marshalled into
        // unmanaged memory that stays valid until WinVerifyTrust returns.
        var fi = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            var info = new WINTRUST_FILE_INFO
                { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = file };
            // fDeleteOld is false because the block is fresh and holds nothing to release.
            Marshal.StructureToPtr(info, fi, false);
            // dwStateAction stays 0, so no state handle is kept that would need a second call to
            // close.
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2,                                   // WTD_UI_NONE: never show a dialog
                dwUnionChoice = 1,                                // WTD_CHOICE_FILE
                pFile = fi,
                // WTD_CACHE_ONLY_URL_RETRIEVAL
                dwProvFlags = 0x00001000,
            };
            var action = Action;
            return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
        }
        // DestroyStructure releases the path string StructureToPtr marshalled.
        finally { Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fi); Marshal.FreeHGlobal(fi); }
    }

    // First the SHA-256 catalogs, then the legacy SHA-1 store.
    private static string? CatalogOf(string file)
    {
        // The stream lives to the method's end, which keeps the handle borrowed through
        // DangerousGetHandle valid for both lookups. An open failure here is outside the try.
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        FileRef handle;
        handle.fh = fs.SafeFileHandle.DangerousGetHandle();
        try
        {
            // The second lookup runs only when the first returns null. An exception in either
            // gives null, which Check reports as Unsigned.
            return Lookup(true, ref handle) ?? Lookup(false, ref handle);
        }
        catch { return null; }
    }

    /// <summary>
    /// Layout is a uint followed by an inline 260-character UTF-16 buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CATALOG_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string wszCatalogFile;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct FileRef { public IntPtr fh; }         // holds only the handle

    /// <summary>
    /// Without a StructLayout attribute, the default sequential layout applies, so the field order
    /// must match the native structure.
    /// </summary>
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
    }

    /// <summary>
    /// The path is marshalled as a pointer to a UTF-16 string, which DestroyStructure in Verify
    /// frees. hFile stays zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }
}
