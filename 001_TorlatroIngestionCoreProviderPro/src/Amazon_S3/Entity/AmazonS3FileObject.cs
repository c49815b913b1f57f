/*
 * Adds content type, encryption, version, metadata and tags to the folder columns, for a
 * sixteen-column row. Because the class re-implements IRowable, calls through that interface reach
 * this ToRow. A call through an AmazonS3FolderObject reference still gets the eleven-column base
 * row, since this method hides the base one rather than overriding it.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Amazon_S3.Entity;

public class AmazonS3FileObject : AmazonS3FolderObject, IRowable
{
    public string? ContentType { get; set; }
    public string? ServerSideEncryption { get; set; }
    public string? VersionId { get; set; }
    public string? Metadata { get; set; }
    public string? Tags { get; set; }

    public new object?[] ToRow() => [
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
        StorageClass,
        ContentType,
        ServerSideEncryption,
        VersionId,
        Metadata,
        Tags
    ];
}
