/*
 * Describes one folder-level object in a bucket as an eleven-column row, starting with UniqueId
 * and ParentKey and ending with StorageClass. ParentKey can be set after creation, for example
 * once the parent is known. PotentialParentKey is init-only and is not written to the row.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Amazon_S3.Entity;

public class AmazonS3FolderObject : IRowable
{
    public required string UniqueId { get; init; }
    public string? ParentKey { get; set; }
    public required string Name { get; init; }
    public required string Path { get; init; }
    public required string AwsAccountId { get; init; }
    public required string Region { get; init; }
    public required string BucketName { get; init; }
    public long? Size { get; init; }
    public DateTime? LastModified { get; init; }
    public string? ETag { get; init; }
    public string? StorageClass { get; init; }
    public string? PotentialParentKey { get; init; }

    public object?[] ToRow() => [
        UniqueId,
        ParentKey,
        Name,
        Path,
        AwsAccountId,
        Region,
        BucketName,
        Size,
        LastModified,
        ETag,
        StorageClass
    ];
}
