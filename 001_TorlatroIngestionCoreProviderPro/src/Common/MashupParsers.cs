using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Torlatro.Ingestion.Shared.Security;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

/// <summary>Package and formulas text read from a Power BI mashup archive.</summary>
public sealed record MashupContent(string Package, string Formulas);

/// <summary>
/// Reads the Mashup zip embedded in a datasource connection string, with
/// bounded per-entry reads through a DecompressionBudget. Raises
/// DecompressionLimitExceededException when a limit is exceeded.
/// </summary>
public static class MashupArchiveReader
{
    private const string MashupKey = "Mashup";
    // Starting hint only — caps the upfront buffer reservation; the buffer
    // itself grows as needed and only its used extent is decoded.
    private const int InitialBufferBytes = 1024 * 1024;
    /// <summary>
    /// Entry names are matched exactly; a missing entry yields a null field rather than an error.
    /// </summary>
    public const string PackageEntryName = "Config/Package.xml";
    public const string FormulasEntryName = "Formulas/Section1.m";

    /// <exception cref="DecompressionLimitExceededException">The archive has too
    /// many entries or an entry's decompressed bytes overran the configured
    /// budget.</exception>
    public static async Task<MashupContent> ReadAsync(byte[] archive, DecompressionLimits limits, CancellationToken ct = default)
    {
        using var memoryStream = new MemoryStream(archive);
        using var zip = new ZipArchive(memoryStream, ZipArchiveMode.Read);

        // The entry count is checked before any entry is decompressed, so an archive with too many
        // entries fails without reading.
        if (zip.Entries.Count > limits.MaxArchiveEntries)
        {
            throw new DecompressionLimitExceededException(MashupKey, nameof(limits.MaxArchiveEntries), zip.Entries.Count, limits.MaxArchiveEntries);
        }

        // One budget covers both reads, so the total-bytes limit applies to package and formulas
        // combined.
        var budget = new DecompressionBudget(limits.MashupMaxEntryBytes, limits.MashupMaxTotalBytes, limits.MaxCompressionRatio, limits.RatioCheckThresholdBytes, nameof(limits.MashupMaxEntryBytes), nameof(limits.MashupMaxTotalBytes));
        var package = await ReadEntry(zip.GetEntry(PackageEntryName), budget, limits, ct);
        var formulas = await ReadEntry(zip.GetEntry(FormulasEntryName), budget, limits, ct);

        return new MashupContent(package, formulas);
    }

    /// <summary>
    /// Best-effort read: a connection string without a Mashup key yields null;
    /// a corrupt archive, invalid base64 or an exceeded limit is logged as a
    /// warning and also yields null.
    /// </summary>
    public static async Task<MashupContent> TryReadAsync(string connectionString, string dataSourceName, DecompressionLimits limits, ILogger logger, CancellationToken ct = default)
    {
        try
        {
            // A missing Mashup value returns null without building a budget or opening the zip.
            return TryGetArchive(connectionString, out var archive) ? await ReadAsync(archive, limits, ct) : null;
        }
        catch (Exception e) when (e is DecompressionLimitExceededException or InvalidDataException or FormatException)
        {
            logger.LogWarning(e, "Mashup archive of datasource {DataSourceName} was skipped: {Reason}", dataSourceName, e.Message);
            return null;
        }
    }

    /// <summary>
    /// Extracts the raw zip bytes out of a datasource connection string
    /// ("Mashup=&quot;&lt;base64&gt;&quot;;...").
    /// Returns false when the string has no Mashup value; throws
    /// <see cref="FormatException"/> for a Mashup value that isn't valid base64.
    /// </summary>
    public static bool TryGetArchive(string connectionString, out byte[] archive)
    {
        archive = [];

        if (string.IsNullOrEmpty(connectionString))
        {
            return false;
        }

        // Pairs without '=' are dropped, and only the first '=' splits, so base64 padding stays in
        // the value. A repeated key throws ArgumentException, which the catch above does not
        // handle.
        var entries = connectionString.Split(';')
            .Where(pair => pair.Contains('='))
            .Select(pair => pair.Split(new[] { '=' }, 2))
            .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim(), StringComparer.InvariantCultureIgnoreCase);
        var mashupArchive = entries.GetValueOrDefault(MashupKey);

        if (string.IsNullOrEmpty(mashupArchive))
        {
            return false;
        }

        // The value is normally stored quoted; strip the quotes before decoding.
        archive = Convert.FromBase64String(mashupArchive.Replace("\"", ""));
        return true;
    }

    private static async Task<string> ReadEntry(ZipArchiveEntry entry, DecompressionBudget budget, DecompressionLimits limits, CancellationToken ct)
    {
        if (entry == null)
        {
            return null;
        }

        // The declared length is checked first; the budget then enforces the real decompressed
        // size, since the header can understate it.
        if (entry.Length > limits.MashupMaxEntryBytes)
        {
            throw new DecompressionLimitExceededException(entry.FullName, nameof(limits.MashupMaxEntryBytes), entry.Length, limits.MashupMaxEntryBytes);
        }

        // The initial capacity is capped at 1 MiB, so a large declared length cannot reserve that
        // much up front.
        var buffer = new MemoryStream((int)Math.Min(entry.Length, InitialBufferBytes));
        await using var source = entry.Open();
        await using var budgeted = budget.WrapEntry(buffer, entry.FullName, entry.CompressedLength);
        // Writes go through the budget wrapper into the buffer, so an overrun throws mid-copy.
        await source.CopyToAsync(budgeted, ct);

        // Decode the used extent of the raw buffer directly, without copying it.
        return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
    }
}
