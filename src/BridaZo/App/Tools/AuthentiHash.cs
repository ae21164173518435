using System.IO;
using System.Security.Cryptography;

namespace BridaZo.App.Tools;

// AuthentiHash: the Authenticode SHA-256 digest of a PE image. The checksum and the
// certificate-table entry are left out of the headers, the sections are hashed in
// file-offset order, and the certificate table at the end is left out.

public static class AuthentiHash
{
    public static string? Sha256(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            // Skip zero-byte, truncated, and absurdly large files.
            if (!fi.Exists || fi.Length < 512 || fi.Length > 96 * 1024 * 1024) return null;
            return Sha256(File.ReadAllBytes(path));
        }
        catch { return null; }
    }

    public static string? Sha256(byte[] b)    // The lowercase hex digest, or null when the input is not a valid PE image.
    {
        // 256 bytes is the least this parser reads before it checks the bounds of each field.
        if (b.Length < 256 || b[0] != 'M' || b[1] != 'Z') return null;
        int e = BitConverter.ToInt32(b, 0x3C);
        // e + 256 covers the PE signature, the COFF header and the start of the optional header
        // that is read below.
        if (e < 0 || e + 256 > b.Length) return null;
        if (b[e] != 'P' || b[e + 1] != 'E' || b[e + 2] != 0 || b[e + 3] != 0) return null;

        int nSections = BitConverter.ToUInt16(b, e + 6);
        int optSize = BitConverter.ToUInt16(b, e + 20);
        int coff = e + 24;                                  // start of the optional header
        ushort magic = BitConverter.ToUInt16(b, coff);
        if (magic is not 0x010B and not 0x020B) return null; // PE32 / PE32+ optional header

        int csumOff = coff + 64;                            // offset of CheckSum there
        int sizeOfHeaders = BitConverter.ToInt32(b, coff + 60);
        // The data directories start at offset 112 in PE32+ and at 96 in PE32, because ImageBase
        // is 8 bytes wide instead of 4.
        long ddStart = coff + (magic == 0x020B ? 112 : 96);
        int certDirOff = (int)ddStart + 4 * 8;              // index 4 (certificate table)
        long certSize = BitConverter.ToUInt32(b, certDirOff + 4);

        long fileLen = b.Length;
        // The headers must reach past the certificate entry, or the three header parts below would
        // overlap.
        if (sizeOfHeaders <= certDirOff + 8 || sizeOfHeaders > fileLen) return null;

        using var sha = SHA256.Create();
        // Parts that are empty or reversed add nothing, so odd offsets cannot make TransformBlock
        // throw.
        void Part(long from, long to)
        {
            if (to > from) sha.TransformBlock(b, (int)from, (int)(to - from), null, 0);
        }

        // Hash the headers with the checksum field and the certificate-table entry left out.
        Part(0, csumOff);
        Part(csumOff + 4, certDirOff);                      // skip the cert directory entry
        Part(certDirOff + 8, sizeOfHeaders);
        // total counts the bytes hashed so far and is used as the file offset where the trailing
        // data starts.
        long total = sizeOfHeaders;

        // Gather the sections, sort them by raw file offset, and hash them in order.
        var sections = new List<(long off, long size)>();
        int secHeader = coff + optSize;
        for (int i = 0; i < nSections; i++)
        {
            // Each section header is 40 bytes; SizeOfRawData is at +16 and PointerToRawData at
            // +20.
            int s = secHeader + i * 40;
            if (s + 40 > b.Length) return null;
            long size = BitConverter.ToUInt32(b, s + 16);
            long off = BitConverter.ToUInt32(b, s + 20);
            if (size == 0) continue;                        // uninitialized data: nothing on disk
            sections.Add((off, size));
        }
        foreach (var (off, size) in sections.OrderBy(s => s.off))
        {
            if (off + size > b.Length) return null;         // section points past the file
            Part(off, off + size);
            total += size;
        }

        // Data after the last section, except the certificate table, is hashed as well.
        long after = fileLen - total - (certSize > 0 ? certSize : 0);
        if (after > 0) Part(total, total + after);

        // The hash is only final after this call; sha.Hash is null before it.
        sha.TransformFinalBlock([], 0, 0);
        return Convert.ToHexString(sha.Hash!).ToLowerInvariant();
    }
}
