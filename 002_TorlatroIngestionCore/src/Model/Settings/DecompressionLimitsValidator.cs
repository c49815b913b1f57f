using System.Collections.Generic;
using Torlatro.Ingestion.Shared.Security;
using Microsoft.Extensions.Options;

namespace Torlatro.Ingestion.Core.Model.Settings;

/// <summary>
/// Enforces the ordering between the decompression ceilings that the
/// defaults silently rely on. A misordered pair does not fail — it fails
/// much later, as the wrong exception on untrusted input, where the cause
/// is far from the configuration.
/// </summary>
public sealed class DecompressionLimitsValidator : IValidateOptions<DecompressionLimits> {

    /// <summary>
    /// Collects every violation before returning, so one failed startup reports all misconfigured
    /// limits at once.
    /// </summary>
    public ValidateOptionsResult Validate(string? name, DecompressionLimits options)
    {
        List<string> errors = [];
        
        // Positivity is checked first; a zero or negative ceiling would make every ordering check
        // below pass or fail meaninglessly.
        RequirePositive(errors, nameof(options.MaxArchiveEntries), options.MaxArchiveEntries);
        RequirePositive(errors, nameof(options.MaxArchiveBytes), options.MaxArchiveBytes);
        RequirePositive(errors, nameof(options.MaxEntryBytes), options.MaxEntryBytes);
        RequirePositive(errors, nameof(options.MaxTotalBytes), options.MaxTotalBytes);
        RequirePositive(errors, nameof(options.MaxMetadataBytes), options.MaxMetadataBytes);
        RequirePositive(errors, nameof(options.MaxCompressionRatio), options.MaxCompressionRatio);
        RequirePositive(errors, nameof(options.RatioCheckThresholdBytes), options.RatioCheckThresholdBytes);
        RequirePositive(errors, nameof(options.MaxStoredFileBytes), options.MaxStoredFileBytes);
        RequirePositive(errors, nameof(options.MaxStoredInflatedBytes), options.MaxStoredInflatedBytes);
        RequirePositive(errors, nameof(options.MashupMaxEntryBytes), options.MashupMaxEntryBytes);
        RequirePositive(errors, nameof(options.MashupMaxTotalBytes), options.MashupMaxTotalBytes);

        // A single entry cannot exceed the archive total it must fit in.
        RequireNotAbove(errors, nameof(options.MaxEntryBytes), options.MaxEntryBytes,
            nameof(options.MaxTotalBytes), options.MaxTotalBytes);
        // Same entry-within-total rule for the separate Mashup ceilings.
        RequireNotAbove(errors, nameof(options.MashupMaxEntryBytes), options.MashupMaxEntryBytes,
            nameof(options.MashupMaxTotalBytes), options.MashupMaxTotalBytes);
        
        // Metadata is read as an entry, so its ceiling cannot exceed the per-entry ceiling.
        RequireNotAbove(errors, nameof(options.MaxMetadataBytes), options.MaxMetadataBytes,
            nameof(options.MaxEntryBytes), options.MaxEntryBytes);

        // An entry larger than what may be stored would pass extraction and then be rejected at
        // storage.
        RequireNotAbove(errors, nameof(options.MaxEntryBytes), options.MaxEntryBytes,
            nameof(options.MaxStoredFileBytes), options.MaxStoredFileBytes);
        
        // The ratio check must start below the ceiling it is meant to
        // police, otherwise it can never fire before the byte ceiling does.
        if (options.RatioCheckThresholdBytes >= options.MaxEntryBytes)
            errors.Add($"Option '{nameof(DecompressionLimits)}.{nameof(options.RatioCheckThresholdBytes)}' must be below " +
                       $"'{nameof(DecompressionLimits)}.{nameof(options.MaxEntryBytes)}', otherwise the ratio check never runs.");

        // Success only when no rule failed; Fail receives the full error list.
        return errors.Count > 0 ? ValidateOptionsResult.Fail(errors) : ValidateOptionsResult.Success;
    }

    /// <summary>
    /// Equal values are allowed; only strictly greater fails.
    /// </summary>
    private static void RequireNotAbove(List<string> errors, string property, long value, string ceilingProperty, long ceiling) 
    {
        if (value > ceiling)
            errors.Add($"Option '{nameof(DecompressionLimits)}.{property}' " +
                       $"must not exceed '{nameof(DecompressionLimits)}.{ceilingProperty}'.");
    }

    /// <summary>
    /// Zero counts as invalid, same as negative.
    /// </summary>
    private static void RequirePositive(List<string> errors, string property, long value) 
    {
        if (value <= 0)
            errors.Add($"Option '{nameof(DecompressionLimits)}.{property}' must be greater than zero.");
    }
}
