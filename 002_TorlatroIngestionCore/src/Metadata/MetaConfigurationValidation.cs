using System.Linq;
using Torlatro.Ingestion.Communication.Events.Model;

namespace Torlatro.Ingestion.Core.Metadata;

/// <summary>
/// Full, non-mutating outcome of configuration validation. Everything that could go wrong is
/// collected here - nothing persists anything. On a successful validation the caller applies
/// <see cref="Configuration"/> to the store; on a failed one the persisted version is left untouched.
/// </summary>
public sealed class MetaConfigurationValidation
{
    /// <summary>The configuration that was (validly) applied. Meaningful only when there are no failures.</summary>
    public required MetaConfiguration Configuration { get; init; }

    /// <summary>Providers that took effect, i.e. whose entire block validated.</summary>
    public required IReadOnlyCollection<string> AppliedProviders { get; init; }

    /// <summary>Providers that were skipped, with the validation errors that caused each to be skipped.</summary>
    public required IReadOnlyDictionary<string, IReadOnlyCollection<string>> SkippedProviders { get; init; }

    /// <summary>Errors that could not be attributed to any provider.</summary>
    public required IReadOnlyCollection<string> UnattributedErrors { get; init; }

    /// <summary>Providers which failed during processing.</summary>
    public required IReadOnlySet<string> FailedProviders { get; init; }

    /// <summary>Whether anything failed: a skipped provider or an unattributed error.</summary>
    public bool HasFailures => SkippedProviders.Count > 0 || UnattributedErrors.Count > 0;

    /// <summary>The envelope-ack shape: applied providers + all validation problems.</summary>
    public MetaConfigurationUpdateResult ToUpdateResult() => new()
    {
        AppliedProviders = AppliedProviders,
        SkippedProviders = SkippedProviders,
        UnattributedErrors = UnattributedErrors
    };

    /// <summary>
    /// The meta-config-status shape: the same, plus the dropped types/versions.
    /// </summary>
    public required IReadOnlySet<string> DroppedDataSourceTypes { get; init; }
    public required IReadOnlySet<(string Type, string Version)> DroppedDataSourceVersions { get; init; }
    public required IReadOnlySet<string> DroppedMessageTypes { get; init; }
    public required IReadOnlySet<(string Type, string Version)> DroppedMessageVersions { get; init; }

    public MetaConfigurationValidationReport ToReport() => new()
    {
        AppliedProviders = AppliedProviders,
        SkippedProviders = SkippedProviders,
        UnattributedErrors = UnattributedErrors,
        DroppedDataSourceTypes = DroppedDataSourceTypes.ToArray(),
        DroppedDataSourceVersions = DroppedDataSourceVersions
            .Select(x => new DroppedVersion(x.Type, x.Version)).ToList(),
        DroppedMessageTypes = DroppedMessageTypes.ToArray(),
        DroppedMessageVersions = DroppedMessageVersions
            .Select(x => new DroppedVersion(x.Type, x.Version)).ToList()
    };
}

/// <summary>A single dropped type version. The tuple shape can't serialize into an ack payload.</summary>
public sealed record DroppedVersion(string Type, string Version);

/// <inheritdoc cref="MetaConfigurationValidation.ToReport"/>
public sealed class MetaConfigurationValidationReport
{
    public required IReadOnlyCollection<string> AppliedProviders { get; init; }
    public required IReadOnlyDictionary<string, IReadOnlyCollection<string>> SkippedProviders { get; init; }
    public required IReadOnlyCollection<string> UnattributedErrors { get; init; }

    public required IReadOnlyCollection<string> DroppedDataSourceTypes { get; init; }
    public required IReadOnlyCollection<DroppedVersion> DroppedDataSourceVersions { get; init; }
    public required IReadOnlyCollection<string> DroppedMessageTypes { get; init; }
    public required IReadOnlyCollection<DroppedVersion> DroppedMessageVersions { get; init; }

    public bool HasFailures => SkippedProviders.Count > 0 || UnattributedErrors.Count > 0;
}
