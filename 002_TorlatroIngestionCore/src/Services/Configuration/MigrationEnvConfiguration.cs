using Torlatro.Ingestion.Shared.Environment;

namespace Torlatro.Ingestion.Core.Services.Configuration;

/// <summary>
/// Instance-migration settings (section <c>di.config.migration</c>): request forwarding to the
/// target instance, the legacy issuer and the tenant flag cache.
/// </summary>
[EnvConfigurationNamespace("di.config.migration")]
public sealed class MigrationEnvConfiguration : IEnvConfiguration
{
  /// <summary>
  /// Issuer pinned callers keep receiving (key <c>legacy_cloud_issuer</c>).
  /// </summary>
  [EnvConfigurationKey("legacy_cloud_issuer")]
  public string? LegacyCloudIssuer { get; private set; }

  /// <summary>
  /// Forwarding of migrated tenants' requests (key <c>forwarding_enabled</c>).
  /// </summary>
  [EnvConfigurationKey("forwarding_enabled")]
  public bool? ForwardingEnabled { get; private set; }

  /// <summary>
  /// Base URL of the instance tenants migrate to (key <c>target_instance_url</c>).
  /// </summary>
  [EnvConfigurationKey("target_instance_url")]
  public string? TargetInstanceUrl { get; private set; }

  /// <summary>
  /// Lifetime of cached tenant migration flags in seconds (key <c>flag_cache_seconds</c>).
  /// </summary>
  [EnvConfigurationKey("flag_cache_seconds")]
  public int? FlagCacheSeconds { get; private set; }
}
