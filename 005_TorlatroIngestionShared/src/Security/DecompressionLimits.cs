namespace Torlatro.Ingestion.Shared.Security;

/// <summary>
/// Rejection of an input that would exceed an operational byte/entry budget during a decompression
/// phase. Distinct from <see cref="System.Security.SecurityException"/>: this is not a confused-deputy
/// or handle-escape error, only an explicit operational cap being exceeded.
/// </summary>
public sealed class DecompressionLimitExceededException : InvalidOperationException
{
    /// <summary>
    /// The type derives from InvalidOperationException, so a handler catching that type also
    /// catches these refusals.
    /// </summary>
    public DecompressionLimitExceededException(string subject, string limit, long actual, long allowed)
        : base($"'{subject}' exceeded decompression limit {limit}: {actual} > {allowed}.")
    {
        Subject = subject;
        Limit = limit;
        Actual = actual;
        Allowed = allowed;
    }

    /// <summary>
    /// Subject and Limit name the input and the cap that tripped. Callers can report a refusal from
    /// these properties without parsing the message.
    /// </summary>
    public string Subject { get; }
    public string Limit { get; }
    /// <summary>
    /// For budget refusals, Actual is the count the refused block would have reached; that block
    /// itself is never written.
    /// </summary>
    public long Actual { get; }
    public long Allowed { get; }
}

/// <summary>
/// Per-flavor decompression budget. The defaults below are deliberately generous so well-formed input
/// never trips them, while still stopping a zip-bomb / gzip-bomb / giant-member pass before it consumes
/// ephemeral storage or working memory.
/// </summary>
public sealed class DecompressionLimits
{
    /// <summary>Maximum number of entries a single archive (zip/jar) may expand into.</summary>
    public int MaxArchiveEntries { get; init; } = 100_000;

    /// <summary>Maximum on-disk size of an archive *file* (the zip/jar itself) before extraction.</summary>
    public long MaxArchiveBytes { get; init; } = 512L * 1024 * 1024;

    /// <summary>Maximum inflated size of any single archive entry.</summary>
    public long MaxEntryBytes { get; init; } = 512L * 1024 * 1024;

    /// <summary>Maximum cumulative inflated bytes across one archive / decompression session.</summary>
    public long MaxTotalBytes { get; init; } = 4L * 1024 * 1024 * 1024;

    /// <summary>
    /// Maximum inflated size of a single loaded metadata *stream* (a catalog page or chunk, a LOB value)
    /// before it is handed to the parser or materialised.
    /// </summary>
    /// <remarks>
    /// Distinct from <see cref="MaxEntryBytes"/>: `MaxEntryBytes` budgets zip *member* expansion, while
    /// this budgets a catalog stream that no archive entry bounds. Its own knob makes the two ceilings
    /// independently tunable; the default is 64 MiB.
    /// </remarks>
    public long MaxMetadataBytes { get; init; } = 64L * 1024 * 1024;

    /// <summary>Maximum allowed uncompressed/compressed ratio before an entry is treated as a bomb.</summary>
    /// <remarks>200× stops pathological high-ratio bombs.</remarks>
    public int MaxCompressionRatio { get; init; } = 200;

    /// <summary>
    /// Minimum inflated size before the running ratio check may trip. A payload that never clears
    /// this floor is never ratio-rejected, which keeps small well-formed content from tripping the
    /// budget on its ratio.
    /// </summary>
    public long RatioCheckThresholdBytes { get; init; } = 1L * 1024 * 1024;

    /// <summary>Maximum size of a stored side-product file (exports, identity stores) before it is read.</summary>
    public long MaxStoredFileBytes { get; init; } = 512L * 1024 * 1024;

    /// <summary>Maximum inflated size of a gzip-compressed stored payload.</summary>
    public long MaxStoredInflatedBytes { get; init; } = 1024L * 1024 * 1024;

    /// <summary>Maximum inflated size of any single entry inside a Data Mashup package.</summary>
    /// <remarks><see cref="MashupMaxEntryBytes"/> and <see cref="MashupMaxTotalBytes"/> both sit
    /// well below the general <see cref="MaxEntryBytes"/>/<see cref="MaxTotalBytes"/> archive defaults.</remarks>
    public long MashupMaxEntryBytes { get; init; } = 64L * 1024 * 1024;

    /// <summary>Maximum cumulative inflated bytes across one Data Mashup extraction session.</summary>
    public long MashupMaxTotalBytes { get; init; } = 256L * 1024 * 1024;

    /// <summary>The effective default budget.</summary>
    public static DecompressionLimits Default { get; } = new();
}

/// <summary>
/// Precondition-stat guard for a whole-file read of a side store: rejects the file *before* it is
/// opened when its on-disk size exceeds the cap.
/// </summary>
public static class FileSizeGuard
{
    /// <summary>
    /// Returns the file length in bytes after asserting it is within <paramref name="maxBytes"/>.
    /// Throws WITHOUT opening the file when the on-disk size already exceeds the cap.
    /// </summary>
    public static long EnsureWithinLimit(string path, long maxBytes, string limitName)
    {
        // FileInfo.Length reads file metadata only, so an oversized file is refused without being
        // opened. A missing file throws FileNotFoundException here.
        long length = new FileInfo(path).Length;
        // The comparison is strict: a file exactly maxBytes long passes.
        if (length > maxBytes)
        {
            throw new DecompressionLimitExceededException(Path.GetFileName(path), limitName, length, maxBytes);
        }

        return length;
    }
}
