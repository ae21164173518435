using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace BridaZo.App.Oem;

/// <summary>
/// Is an installer actually signed, and by whom?
///
///   - the signature must VERIFY — chain to a trusted root, not merely be present
///   - and the signer must be the expected maker, so a genuine installer from someone else
///     still does not pass
/// </summary>
public static class Authenticode
{
    /// <param name="makerName">Substring of the signing certificate's subject that identifies the maker.</param>
    public static bool IsValidFrom(string file, string makerName)
    {
        // CreateFromSignedFile throws on a file with no embedded signature. Every failure,
        // including an unreadable file, ends as false rather than an exception.
        try
        {
            // The chain is verified before the certificate is read, so the subject test below only
            // sees a signer Windows already trusts.
            if (!WinVerify(file)) return false; // present, unmodified, chains to trusted root
            // The subject is a distinguished name ("CN=…, O=…, C=…"), so it is matched as a substring
            // rather than as a token.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
            return cert.Subject.Contains(makerName, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    // WINTRUST_DATA from wintrust.h; .NET exposes no equivalent.
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        /// <summary>
        /// Field order and widths must match the native struct exactly. The nint fields follow the
        /// process pointer size, so the layout holds in both 32- and 64-bit processes.
        /// </summary>
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile; // WINTRUST_FILE_INFO *
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
    }

    // WINTRUST_FILE_INFO — same header.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref WINTRUST_DATA data);

    static bool WinVerify(string file)
    {
        var fi = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = file
        };
        // unmanaged memory to hold fi, referenced by WINTRUST_DATA.pFile below
        nint fiPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            // fDeleteOld is false because fiPtr was just allocated and holds no earlier structure.
            Marshal.StructureToPtr(fi, fiPtr, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2,              // WTD_UI_NONE
                fdwRevocationChecks = 0,     // WTD_REVOKE_NONE
                dwUnionChoice = 1,           // WTD_CHOICE_FILE
                pFile = fiPtr,
                dwStateAction = 0,           // WTD_STATEACTION_IGNORE
                dwProvFlags = 0x00001000,    // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
            };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            // A zero window handle together with WTD_UI_NONE keeps verification silent. Any
            // nonzero result, whether a bad signature or an error, counts as untrusted.
            return WinVerifyTrust(nint.Zero, ref action, ref data) == 0;   // ERROR_SUCCESS = trusted
        }
        finally { Marshal.FreeHGlobal(fiPtr); }
    }
}
