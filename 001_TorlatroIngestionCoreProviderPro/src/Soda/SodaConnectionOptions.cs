/*
 * Holds the settings for a Soda Cloud connection and resolves them to the values the client uses:
 * base URL, region, instance name and request timeout. Blank optional strings count as unset. An
 * explicit base URL wins over the region lookup in RegionHosts.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Soda;

public sealed class SodaConnectionOptions : ConnectionOptionsBase, IHasOptionalSettings
{
    // Hosts of the Soda Cloud regions; a configured "baseUrl" takes precedence over "region".
    public static readonly IReadOnlyDictionary<string, string> RegionHosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["eu"] = "https://cloud.soda.io",
        ["us"] = "https://cloud.us.soda.io"
    };
    public const string DefaultRegion = "eu";

    public string ApiKeyId { get; init; } = null!;

    [SensitiveInfo]
    public string ApiKeySecret { get; init; } = null!;

    public string? Region { get; set; }

    public string? BaseUrl { get; set; }
    public string? InstanceName { get; set; }

    // Per-request timeout in seconds; 60 when unset or not positive.
    public int? TimeoutSec { get; set; }

    /// <summary>
    /// A blank value falls back to eu; otherwise the value is trimmed and lower-cased.
    /// </summary>
    public string EffectiveRegion => string.IsNullOrWhiteSpace(Region) ? DefaultRegion : Region.Trim().ToLowerInvariant();

    public string? EffectiveInstanceName => string.IsNullOrWhiteSpace(InstanceName) ? null : InstanceName.Trim();

    public string EffectiveBaseUrl
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(BaseUrl))
            {
                return ConfiguredUrl.WithHttpsDefault(BaseUrl);
            }
            if (RegionHosts.TryGetValue(EffectiveRegion, out var host))
            {
                return host;
            }
            // This is thrown when the property is read, so an unknown region surfaces at first use
            // and not when the options are set.
            throw new SodaScanException($"Unknown Soda region '{Region}'. Use 'eu' or 'us', or set baseUrl.");
        }
    }

    /// <summary>
    /// Example: TimeoutSec null, 0 or -5 gives 60 s, and 30 gives 30 s.
    /// </summary>
    public TimeSpan EffectiveTimeout => TimeSpan.FromSeconds(TimeoutSec is > 0 ? TimeoutSec.Value : 60);
    public IReadOnlyDictionary<string, object>? OptionalSettings { get; set; }
}
