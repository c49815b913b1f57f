using System.Buffers.Binary;
using System.IO.Compression;

namespace Torlatro.Ingestion.Shared.Security;

/// <summary>Outcome of a bounded <see cref="BoundedZipExtractor.ExtractAsync"/>.</summary>
/// <param name="Entries">Extracted files, directories excluded.</param>
/// <param name="TotalBytes">Cumulative inflated size of the extracted files.</param>
public readonly record struct ExtractionSummary(int Entries, long TotalBytes);

/// <summary>
/// Inline-drain zip extractor. Iterates one central directory entry at a time, copies each through a
/// size- and ratio-capped write stream into a root-contained destination, and then moves to the next
/// entry, so memory stays constant regardless of archive size.
/// </summary>
/// <remarks>
/// <para>The declared entry count (read straight from the end-of-central-directory record) is checked
/// before the archive is opened, and the enumerated entry count is checked again after opening.</para>
///
/// <para>Every byte written to disk is metered by one <see cref="DecompressionBudget"/>: per-entry,
/// cumulative and ratio caps are checked before each block reaches the destination. The
/// cumulative-byte counter is the same running value the budget reports, so this extractor does not
/// recount what the budget tallies.</para>
/// </remarks>
public static class BoundedZipExtractor
{
    /// <summary>Copy buffer size for streaming an entry to its destination.</summary>
    private const int CopyBufferSize = 81920;

    /// <summary>Signature of the end-of-central-directory record (PK\\05\\06).</summary>
    private const uint EndOfCentralDirectorySignature = 0x06054b50;

    /// <summary>Fixed-size part of the end-of-central-directory record.</summary>
    private const int EndOfCentralDirectorySize = 22;

    /// <summary>Maximum ZIP archive comment length; a hostile tail can extend the EOCD section by at most this much.</summary>
    private const int MaxCommentLength = 65535;

    /// <summary>Signature of the ZIP64 end-of-central-directory locator (PK\\06\\07).</summary>
    private const uint Zip64LocatorSignature = 0x07064b50;

    /// <summary>Fixed-size part of the ZIP64 end-of-central-directory locator.</summary>
    private const int Zip64LocatorSize = 20;

    /// <summary>Signature of the ZIP64 end-of-central-directory record (PK\\06\\06).</summary>
    private const uint Zip64EndOfCentralDirectorySignature = 0x06064b50;

    /// <summary>Minimum ZIP64 end-of-central-directory record size; its total-entries field is at +32.</summary>
    private const int Zip64EndOfCentralDirectorySize = 56;

    /// <summary>Extracts <paramref name="archivePath"/> under the caps, containing every entry in
    /// <paramref name="destinationDirectory"/>.</summary>
    /// <remarks>
    /// Entries are processed in central-directory order. The caps (<see cref="DecompressionLimits.MaxArchiveEntries"/>,
    /// per-entry, cumulative, ratio) are enforced <b>inline per entry</b>: each entry is copied through a
    /// <see cref="DecompressionBudget.WrapEntry"/> stream that reports every byte to one budget before it
    /// is written to disk, so a block that would exceed a cap is refused before it is written.
    /// </remarks>
    /// <exception cref="DecompressionLimitExceededException">A cap would be exceeded.</exception>
    /// <exception cref="UnauthorizedAccessException">An entry name cannot be contained under the root.</exception>
    public static async Task<ExtractionSummary> ExtractAsync(
        string archivePath,
        string destinationDirectory,
        DecompressionLimits limits,
        CancellationToken ct = default)
    {
        // The declared entry count is read from the archive tail with one bounded read (no archive
        // walk) and rejected before any work is done. Execution is still metered per entry below.
        long declaredEntryCount = ReadDeclaredEntryCount(archivePath);
        // The cap is checked before the archive is opened at all, so an archive that declares too
        // many entries costs only one tail read.
        if (declaredEntryCount > limits.MaxArchiveEntries)
        {
            throw new DecompressionLimitExceededException(
                Path.GetFileName(archivePath),
                nameof(limits.MaxArchiveEntries),
                declaredEntryCount,
                limits.MaxArchiveEntries);
        }

        using var archive = ZipFile.OpenRead(archivePath);

        // The enumerated count is checked again here. When the ZIP64 structures cannot be read,
        // the pre-check sees only the saturated 65535, which passes the default cap of 100,000.
        // This check then catches the real count.
        if (archive.Entries.Count > limits.MaxArchiveEntries)
        {
            throw new DecompressionLimitExceededException(
                Path.GetFileName(archivePath),
                nameof(limits.MaxArchiveEntries),
                archive.Entries.Count,
                limits.MaxArchiveEntries);
        }

        // One budget spans every entry, so the cumulative cap covers the whole archive rather than
        // each file.
        var budget = new DecompressionBudget(
            limits.MaxEntryBytes,
            limits.MaxTotalBytes,
            limits.MaxCompressionRatio,
            limits.RatioCheckThresholdBytes);

        // The folder is created even for an archive with no entries, which then yields a summary
        // of (0, 0).
        Directory.CreateDirectory(destinationDirectory);
        int entries = 0;

        foreach (var entry in archive.Entries)
        {
            // Cancellation is observed between entries and inside each copy. Files finished before
            // it fires stay on disk.
            ct.ThrowIfCancellationRequested();

            // Containment runs before anything else for every entry, directories included: an
            // escaping directory entry must not create folders outside the root either.
            string destination = PathContainment.Resolve(destinationDirectory, entry.FullName);

            // Directory entries only create their folder. Nothing is opened or metered for them,
            // so they add nothing to Entries or TotalBytes.
            if (IsDirectory(entry))
            {
                Directory.CreateDirectory(destination);
                continue;
            }

            // Declared-size cap and does-it-exist check both run before the write opens, so a
            // hostile header is refused without creating the file at all.
            if (entry.Length > limits.MaxEntryBytes)
            {
                // The header's Length is only a claim. An entry that understates it is still
                // stopped by the budget stream as its bytes arrive.
                throw new DecompressionLimitExceededException(
                    entry.FullName,
                    nameof(limits.MaxEntryBytes),
                    entry.Length,
                    limits.MaxEntryBytes);
            }

            // This also trips when two names resolve to one path, such as `a/b` and `a\b`, or when
            // the destination already holds that file.
            if (File.Exists(destination))
            {
                throw new InvalidDataException(
                    $"Archive contains entry '{entry.FullName}' more than once.");
            }

            // A file entry may arrive without entries for its parent folders, so each file creates
            // its own parent. The path is under the root, so a parent always exists.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

            // FileMode.CreateNew refuses to overwrite something that appeared between the Exists
            // check and the open.
            await using var source = entry.Open();
            // Once this stream is wrapped, disposing the wrapper disposes it too.
            var destinationStream = new FileStream(
                destination,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: CopyBufferSize,
                useAsync: true);
            Stream budgeted = budget.WrapEntry(destinationStream, entry.FullName, entry.CompressedLength);
            // Disposal at the end of each iteration closes the file before the next entry opens,
            // so only one destination handle is open at a time.
            await using var _ = budgeted;
            // A block that would break a cap throws from the wrapper before it reaches the file.
            // The file therefore holds only bytes that passed the budget.
            await source.CopyToAsync(budgeted, CopyBufferSize, ct);

            entries++;
        }

        // TotalBytes is read from the budget, the same running counter the caps were checked
        // against.
        return new ExtractionSummary(entries, budget.TotalBytes);
    }

    /// <summary>
    /// Directory entries are trusted only for their name: their declared content is ignored, since
    /// nothing is ever opened from them. A zero-length *file* entry is NOT a directory and is
    /// extracted as an empty file.
    /// </summary>
    private static bool IsDirectory(ZipArchiveEntry entry)
    {
        // Both separators count, matching Resolve, which treats `\` as a separator on every
        // platform.
        return entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\');
    }

    /// <summary>
    /// Reads the declared entry count by scanning the archive's end-of-central-directory record from the
    /// tail — one bounded tail read (the fixed EOCD plus a maximal comment) rather than an archive walk,
    /// so it is the cheap pre-check before the real walk. It locates the record by its signature
    /// (`PK\x05\x06`) and honours ZIP64 so the count is not under-reported. When no record is found it
    /// throws <see cref="InvalidDataException"/>; when the ZIP64 structures cannot be read it returns the
    /// saturated 32-bit count.
    /// </summary>
    private static long ReadDeclaredEntryCount(string archivePath)
    {
        using FileStream stream = new(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The read is capped at 22 + 65535 bytes, the furthest the EOCD can sit from the end. A
        // file shorter than 22 bytes gives the scan below nothing to test and ends in
        // InvalidDataException.
        int tailLength = (int)Math.Min(stream.Length, EndOfCentralDirectorySize + MaxCommentLength);
        byte[] tail = new byte[tailLength];
        stream.Seek(-tailLength, SeekOrigin.End);
        stream.ReadExactly(tail);

        // Scan from the back for the last EOCD signature that is followed by exactly enough bytes for
        // a zip's comment length — the shape real archives take.
        int eocdOffset = -1;
        // The scan starts at the last offset where a whole 22-byte record fits, so the
        // comment-length read at +20 stays in bounds.
        for (int offset = tail.Length - EndOfCentralDirectorySize; offset >= 0; offset--)
        {
            // The comment length must reach exactly the end of the file. This skips a signature
            // that merely appears inside comment bytes, which a backward scan would otherwise meet
            // first.
            if (BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(offset)) == EndOfCentralDirectorySignature
                && offset + EndOfCentralDirectorySize + BinaryPrimitives.ReadUInt16LittleEndian(tail.AsSpan(offset + 20)) == tail.Length)
            {
                eocdOffset = offset;
                break;
            }
        }

        if (eocdOffset < 0)
        {
            throw new InvalidDataException("End of central directory record not found.");
        }

        long count = BinaryPrimitives.ReadUInt16LittleEndian(tail.AsSpan(eocdOffset + 10)); // total entries, this disk
        // 0xFFFF means the 16-bit field is saturated; any other value is the count itself.
        if (count != 0xFFFF)
        {
            return count;
        }

        // Saturated — the true count lives in the ZIP64 end-of-central-directory record.
        int locatorOffset = eocdOffset - Zip64LocatorSize;
        // The ZIP64 locator must sit immediately before the EOCD, inside the tail already read.
        if (locatorOffset < 0
            || BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(locatorOffset)) != Zip64LocatorSignature)
        {
            return count;
        }

        // A stored offset of 2^63 or more turns negative in this cast and is refused by the check
        // below.
        long zip64Offset = (long)BinaryPrimitives.ReadUInt64LittleEndian(tail.AsSpan(locatorOffset + 8));
        if (zip64Offset < 0 || zip64Offset + Zip64EndOfCentralDirectorySize > stream.Length)
        {
            return count;
        }

        stream.Seek(zip64Offset, SeekOrigin.Begin);
        byte[] zip64 = new byte[Zip64EndOfCentralDirectorySize];
        stream.ReadExactly(zip64);
        if (BinaryPrimitives.ReadUInt32LittleEndian(zip64) != Zip64EndOfCentralDirectorySignature)
        {
            return count;
        }

        ulong totalEntries = BinaryPrimitives.ReadUInt64LittleEndian(zip64.AsSpan(32));
        // The count is clamped so that a 64-bit count above long.MaxValue still compares as over
        // any int cap.
        return totalEntries > long.MaxValue ? long.MaxValue : (long)totalEntries;
    }
}
