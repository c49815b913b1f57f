using Torlatro.Ingestion.Shared.Environment;

namespace Torlatro.Ingestion.Core.Services.Configuration;

/// <summary>
/// Keys that sign the assume-role call of Amazon S3 role authentication (section
/// <c>di.config.amazon_s3</c>).
/// </summary>
[EnvConfigurationNamespace("di.config.amazon_s3")]
public sealed class AmazonS3Configuration : IEnvConfiguration
{
  [EnvConfigurationKey("access_key_id")]
  public string? AccessKeyId { get; private set; }

  [EnvConfigurationKey("access_secret")]
  public string? AccessSecret { get; private set; }
}
