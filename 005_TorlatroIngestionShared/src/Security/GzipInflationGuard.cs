using System.IO.Compression;

namespace Torlatro.Ingestion.Shared.Security;

/// <summary>
/// Gzip-bomb gate for stored payloads: gzip-detects the file and measures its actual inflated size
/// through a byte-capped discard sink — the member is never decoded to a caller buffer, so a bomb is
/// rejected without the decoded content ever being kept.
/// </summary>
public static class GzipInflationGuard
{
    private const int CopyBufferSize = 81_920;

    /// <summary>Gzip start-of-stream magic, `1f 8b`.</summary>
    private static ReadOnlySpan<byte> GzipMagic => new byte[] { 0x1f, 0x8b };

    /// <summary>
    /// If the file at <paramref name="path"/> is gzip, decodes it into a byte-capped discard sink and
    /// returns the exact inflated length after asserting it is within <paramref name="maxInflatedBytes"/>.
    /// Non-gzip files return <c>null</c> unchanged. The member is never materialized.
    /// </summary>
    public static async Task<long?> EnsureWithinLimitAsync(
        string path,
        long maxInflatedBytes,
        string limitName,
        CancellationToken ct = default)
    {
        await using var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, CopyBufferSize, useAsync: true);

        // A file shorter than two bytes, or starting with any other two bytes, is treated as not
        // gzip and returns null without being decoded.
        if (!await StartsWithGzipMagic(fileStream, ct))
        {
            return null;
        }

        // The stream is rewound because the magic check consumed the first two bytes, and
        // GZipStream needs them to parse the header.
        fileStream.Seek(0, SeekOrigin.Begin);

        await using var gzip = new GZipStream(fileStream, CompressionMode.Decompress);

        // A byte-capped discard sink rejects at the limit: decode to DISCARD, charging each block
        // against the remaining budget, so the size is measured without keeping the decoded bytes.
        // Gzip's trailer ISIZE is never trusted.
        await using var capped = new SizeLimitedWriteStream(Stream.Null, maxInflatedBytes, Path.GetFileName(path), limitName);
        await gzip.CopyToAsync(capped, CopyBufferSize, ct);
        return capped.BytesWritten;
    }

    private static async Task<bool> StartsWithGzipMagic(Stream stream, CancellationToken ct)
    {
        byte[] header = new byte[GzipMagic.Length];
        int read = await stream.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, ct);
        return read == header.Length && header.AsSpan().SequenceEqual(GzipMagic);
    }
}
