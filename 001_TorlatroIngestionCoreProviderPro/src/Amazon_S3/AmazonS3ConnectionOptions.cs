/*
 * Holds the S3 connection fields: it marks the role and key credentials as sensitive, reads
 * regions from one separated string, and keeps ServiceUrl out of JSON.
 */
using Newtonsoft.Json;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Serialization;

namespace Torlatro.Ingestion.Core.Provider.Providers.Amazon_S3;

public class AmazonS3ConnectionOptions : ConnectionOptionsBase
{
    public string? ConnectionName { get; set; }
    public string? AuthMethod { get; set; }
    public string? AwsAccountId { get; set; }

    [SensitiveInfo] public string? RoleArn { get; set; }

    [SensitiveInfo] public string? ExternalId { get; set; }

    [SensitiveInfo] public string? AccessKeyId { get; set; }

    [SensitiveInfo] public string? SecretAccessKey { get; set; }

    /// <summary>
    /// The converter splits one separated string into the region list; with no value the list stays
    /// empty rather than null.
    /// </summary>
    [JsonConverter(typeof(SeparatedStringToArrayConverter))]
    public IReadOnlyCollection<string> AwsRegions { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Skipped by JSON in both directions, so only code can set it.
    /// </summary>
    [JsonIgnore] public string? ServiceUrl { get; set; }
}
