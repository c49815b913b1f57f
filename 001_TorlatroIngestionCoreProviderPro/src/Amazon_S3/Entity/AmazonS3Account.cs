/*
 * Describes one AWS account and region scope as a row; ToRow emits UniqueId, Name, Path,
 * AwsAcountId and Region in that order, and only the account id may be null.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Amazon_S3.Entity;

public class AmazonS3Account : IRowable
{
    public required string UniqueId { get; init; }
    public required string Name { get; init; }
    public required string Path { get; init; }
    public string? AwsAcountId { get; init; }
    public required string Region { get; init; }

    public object?[] ToRow() => [
        UniqueId,
        Name,
        Path,
        AwsAcountId,
        Region
    ];
}
