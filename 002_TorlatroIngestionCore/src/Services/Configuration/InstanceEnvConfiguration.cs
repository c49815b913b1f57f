using Torlatro.Ingestion.Shared.Environment;

namespace Torlatro.Ingestion.Core.Services.Configuration;

/// <summary>
/// Identity of this ingestion-cloud instance (section <c>di.config.instance</c>).
/// </summary>
[EnvConfigurationNamespace("di.config.instance")]
public sealed class InstanceEnvConfiguration : IEnvConfiguration
{
  /// <summary>
  /// Instance name (key <c>name</c>): the issuer suffix and the event stream prefix.
  /// </summary>
  [EnvConfigurationKey("name")]
  public string? Name { get; private set; }
}
