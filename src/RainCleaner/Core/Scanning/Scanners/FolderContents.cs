namespace RainCleaner.Core.Scanning.Scanners;

/// <summary>
/// Shared plumbing for the scanners that all do the same thing: look at a fixed
/// folder and report its size. Unreadable entries are skipped rather than failing
/// the whole folder — a scan that gives up because one file was locked would be
/// worse than useless on a machine that is in use.
/// </summary>
internal static class FolderContents
{
    /// <summary>
    /// Sizes the contents of <paramref name="folder"/>, top level only.
    /// Folders are counted by walking them in full; files are counted with their own size.
    /// </summary>
    public static (List<ScanTarget> Targets, long Bytes, int Count) Measure(
        string folder,
        CancellationToken cancellation,
        TimeSpan? olderThan = null)
    {
        var targets = new List<ScanTarget>();
        long bytes = 0;
        int count = 0;

        // A missing folder gives empty results rather than an exception, so callers' count == 0
        // checks cover it.
        if (!Directory.Exists(folder))
        {
            return (targets, bytes, count);
        }

        // Local time on both sides. With olderThan of one day and a scan at noon, anything written
        // after noon yesterday is skipped.
        DateTime? cutoff = olderThan is null ? null : DateTime.Now - olderThan.Value;

        foreach (string path in SafeEnumerate(folder))
        {
            cancellation.ThrowIfCancellationRequested();
            try
            {
                var info = new FileInfo(path);
                // FileInfo on a directory path still reports attributes. Length would throw for
                // it, so it is read only for files.
                bool isDirectory = info.Attributes.HasFlag(FileAttributes.Directory);

                // A reparse point points somewhere we have not been asked about and
                // must not be followed while measuring. Counting its size but not
                // deleting it would only ever under-report, so skipping it is safe.
                if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    continue;
                }

                // For a directory, only its own write time is compared, not the times of the files
                // inside it.
                if (cutoff is not null && info.LastWriteTime > cutoff)
                {
                    continue;
                }

                long size = isDirectory ? DirectorySize(path, cancellation) : info.Length;

                targets.Add(new ScanTarget(path, size, isDirectory));
                bytes += size;
                count++;
            }
            catch (FileNotFoundException) { }    // changed under us between enumerate and stat
            catch (DirectoryNotFoundException) { }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
        }

        return (targets, bytes, count);
    }

    /// <summary>Total size of everything under <paramref name="folder"/>, skipping what cannot be read.</summary>
    public static long DirectorySize(string folder, CancellationToken cancellation)
    {
        long total = 0;
        // An explicit stack instead of recursion, so a very deep tree cannot overflow the call
        // stack.
        var pending = new Stack<string>();
        pending.Push(folder);

        while (pending.Count > 0)
        {
            cancellation.ThrowIfCancellationRequested();
            string current = pending.Pop();

            try
            {
                var dir = new DirectoryInfo(current);
                // Junctions and links are not followed, which also keeps a link loop from being
                // walked forever.
                if (dir.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    continue;
                }

                foreach (FileInfo file in dir.EnumerateFiles())
                {
                    // A file that vanishes or cannot be read adds nothing and does not stop the
                    // walk.
                    try { total += file.Length; }
                    catch { }
                }
                foreach (DirectoryInfo sub in dir.EnumerateDirectories())
                {
                    pending.Push(sub.FullName);
                }
            }
            catch (UnauthorizedAccessException) { }
            catch (DirectoryNotFoundException) { }
            catch (IOException) { }
        }

        return total;
    }

    private static IEnumerable<string> SafeEnumerate(string folder)
    {
        try
        {
            // A missing or unreadable top folder yields an empty sequence instead of an exception.
            return Directory.EnumerateFileSystemEntries(folder);
        }
        catch (UnauthorizedAccessException) { return Array.Empty<string>(); }
        catch (DirectoryNotFoundException) { return Array.Empty<string>(); }
        catch (IOException) { return Array.Empty<string>(); }
    }
}
