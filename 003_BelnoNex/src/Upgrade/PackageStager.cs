using System.IO.Compression;
using Torlatro.Ingestion.Shared.Security;

namespace BelnoNex.Upgrade;

/// <summary>
/// Extracts a release package into a staging folder.
/// Every entry is checked for path traversal (zip slip) and the limits set by <see cref="DecompressionLimits"/>
/// are enforced while streaming, never trusting the length stored in the archive.
/// The result is a sorted list of relative paths.
/// </summary>
internal static class PackageStager
{
    /// <summary>
    /// Returns entry names with '/' separators relative to the staging root, sorted ordinally so
    /// the list is stable across runs. Directory entries are created but not listed.
    /// </summary>
    public static IReadOnlyList<string> Extract(
        string zipPath,
        string stagingFolder,
        DecompressionLimits limits,
        PlatformInfo platform)
    {
        var rootFull = Path.GetFullPath(stagingFolder);
        // The trailing separator keeps a sibling such as "staging-evil" from passing the prefix
        // check against "staging".
        var rootPrefix = rootFull.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(rootFull);

        using var archive = ZipFile.OpenRead(zipPath);

        if (archive.Entries.Count > limits.MaxArchiveEntries)
            throw new UpgradeException($"The package has too many entries ({archive.Entries.Count}).");

        var files = new List<string>();
        long totalBytes = 0;

        foreach (var entry in archive.Entries)
        {
            // Backslashes are normalised first so an entry like "..\x" is caught by the traversal
            // check on every platform.
            var name = entry.FullName.Replace('\\', '/');
            var destination = Path.GetFullPath(Path.Combine(rootFull, name));
            // The check compares case-insensitively only on Windows and ordinally elsewhere, so it
            // is at least as strict as the file system on every platform.
            if (!destination.StartsWith(rootPrefix,
                    OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                throw new UpgradeException($"The package entry '{entry.FullName}' points outside the staging folder.");

            if (name.EndsWith('/'))
            {
                Directory.CreateDirectory(destination);
                continue;
            }

            // The header check rejects a large entry before any bytes are written; CopyEntry
            // enforces the same cap again on the real stream.
            EnsureWithinLimits(entry, limits);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

            totalBytes += CopyEntry(entry, destination, limits);
            // The total is checked after each file, so one entry may go past MaxTotalBytes before
            // the extraction stops, but by no more than MaxEntryBytes.
            if (totalBytes > limits.MaxTotalBytes)
                throw new UpgradeException("The package is larger than the allowed total size.");

            files.Add(name);
        }

        // The zip stores no Unix mode that is applied here, so the apphost would otherwise be
        // extracted without the execute bit.
        if (platform.IsLinux)
            MakeApphostExecutable(rootFull);

        files.Sort(StringComparer.Ordinal);
        return files;
    }

    private static void EnsureWithinLimits(ZipArchiveEntry entry, DecompressionLimits limits)
    {
        if (entry.Length > limits.MaxEntryBytes)
            throw new UpgradeException(
                $"The package entry '{entry.FullName}' is larger than the allowed size.");

        // Integer division with the divisor floored at 1, so a compressed length of zero cannot
        // divide by zero. Example: 500 MB from 1 MB gives a ratio of 500.
        var ratio = entry.Length / Math.Max(entry.CompressedLength, 1L);
        // Small entries are exempt because tiny or empty files can show huge ratios harmlessly.
        if (entry.Length > limits.RatioCheckThresholdBytes && ratio > limits.MaxCompressionRatio)
            throw new UpgradeException(
                $"The package entry '{entry.FullName}' has a suspicious compression ratio.");
    }

    /// <summary>Copies one entry while counting real bytes, so a forged header can never exceed the cap.</summary>
    private static long CopyEntry(ZipArchiveEntry entry, string destination, DecompressionLimits limits)
    {
        using var source = entry.Open();
        using var output = File.Create(destination);

        var buffer = new byte[81_920];
        long copied = 0;
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            copied += read;
            // The check runs before the write, so a chunk that would pass the cap never reaches
            // disk; a partial file may remain when this throws.
            if (copied > limits.MaxEntryBytes)
                throw new UpgradeException(
                    $"The package entry '{entry.FullName}' is larger than the allowed size.");

            output.Write(buffer, 0, read);
        }

        return copied;
    }

    /// <summary>
    /// Makes the extracted apphost executable.
    /// On Windows this does nothing.
    /// </summary>
    private static void MakeApphostExecutable(string stagingRoot)
    {
        var path = Path.Combine(stagingRoot, PlatformInfo.ApphostBaseName);
        if (OperatingSystem.IsWindows() || !File.Exists(path))
            return;

        // Sets mode 755: the owner can read, write and run the file, and group and others can read
        // and run it.
        File.SetUnixFileMode(
            path,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
            UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
            UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
    }
}
