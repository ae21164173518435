using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace RainCleaner.Core.Licensing;

/// <summary>A stable id of this PC: a hash of the machine GUID Windows keeps, so the GUID itself never leaves the PC.</summary>
public static class MachineIdentity
{
    /// <summary>32 hex characters; empty when Windows keeps no machine GUID.</summary>
    public static string Current
    {
        get
        {
            string guid;
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                guid = key?.GetValue("MachineGuid") as string ?? "";
            }
            catch { guid = ""; }
            return guid.Length == 0 ? "" : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("machine|" + guid.ToLowerInvariant())))[..32];
        }
    }
}
