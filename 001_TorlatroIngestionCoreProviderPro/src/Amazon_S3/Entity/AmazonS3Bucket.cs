/*
 * Describes one bucket as a ten-column row. ParentKey is required but nullable, so it must be set,
 * even to null. Metadata can be filled in after construction.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Amazon_S3.Entity;

public class AmazonS3Bucket : IRowable
{
    public required string UniqueId { get; init; }
    public required string? ParentKey { get; init; }
    public required string Name { get; init; }
    public required string Path { get; init; }
    public string? AwsAcountId { get; init; }
    public required string Region { get; init; }
    public DateTime? LastModified { get; init; }   
    public bool IsEncrypted { get; init; }    
    public bool IsVersioned { get; init; } 
    public string? Metadata { get; set; }

    public object?[] ToRow() => [
        UniqueId,
        ParentKey,
        Name,
        Path,
        AwsAcountId,
        Region,
        LastModified,
        IsEncrypted,
        IsVersioned,
        Metadata
    ];
    /// <summary>
    /// Child folders and files ride along with the bucket but are not part of its row.
    /// </summary>
    public List<AmazonS3FolderObject> FolderObjects { get; init; } = [];
    public List<AmazonS3FileObject> FileObjects { get; init; } = [];
}
