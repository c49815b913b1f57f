using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Core.Metadata;

/// <summary>
/// Result of a meta-configuration update, reported back through the envelope ack. A configuration
/// with some malformed blocks still applies the good part - <see cref="AppliedProviders"/> says
/// what took effect and <see cref="SkippedProviders"/> says why each other block was dropped.
/// </summary>
public sealed class MetaConfigurationUpdateResult
{
    /// <summary>Providers that took effect.</summary>
    public IReadOnlyCollection<string> AppliedProviders { get; init; } = Array.Empty<string>();

    /// <summary>Providers skipped wholly, mapped to the validation errors that caused it.</summary>
    public IReadOnlyDictionary<string, IReadOnlyCollection<string>> SkippedProviders { get; init; }
        = new Dictionary<string, IReadOnlyCollection<string>>();

    /// <summary>Configuration errors that could not be attributed to any provider.</summary>
    public IReadOnlyCollection<string> UnattributedErrors { get; init; } = Array.Empty<string>();

    public bool HasFailures => SkippedProviders.Count > 0 || UnattributedErrors.Count > 0;
}

public static class MetaConfigurationUpdateResultExtensions
{
    /// <summary>Logs the non-mutating outcome of a configuration update for one tenant.</summary>
    public static void LogOutcome(this MetaConfigurationUpdateResult result, ILogger logger, string tenantIdent)
    {
        foreach (var (provider, errors) in result.SkippedProviders)
        {
            logger.LogError("Data integration configuration for tenant {@TenantIdent}: provider {@Provider} skipped, its previous configuration is kept. Reasons: {@Reasons}",
                tenantIdent, provider, errors);
        }

        if (result.UnattributedErrors.Count > 0)
        {
            logger.LogError("Data integration configuration for tenant {@TenantIdent}: {ErrorCount} row(s) could not be attributed to a provider and were dropped: {@Errors}",
                tenantIdent, result.UnattributedErrors.Count, result.UnattributedErrors);
        }

        logger.LogInformation(
            "Data integration configuration for tenant {@TenantIdent} processed: {AppliedCount} provider(s) applied {@AppliedProviders}, {SkippedCount} skipped",
            tenantIdent, result.AppliedProviders.Count, result.AppliedProviders, result.SkippedProviders.Count);
    }
}
