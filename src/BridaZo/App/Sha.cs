/*
 * Computes a SHA-256 or MD5 digest of a stream, with a new hash object for each call.
 */
using System.IO;
using System.Security.Cryptography;

namespace BridaZo.App;

internal static class Sha
{
    public static byte[] Sha256(Stream s)
    {
        using var sha = SHA256.Create();
        return sha.ComputeHash(s);
    }

    public static byte[] Md5(Stream s)
    {
        using var md5 = MD5.Create();
        return md5.ComputeHash(s);
    }
}
