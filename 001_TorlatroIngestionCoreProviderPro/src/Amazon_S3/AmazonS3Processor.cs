/*
 * Builds an S3 inventory for one AWS account and writes it as four JSON files: account, bucket,
 * file object and folder object. Process first saves the account row, then walks the region-keyed
 * client map to collect buckets, each with its configuration metadata and every object it lists.
 * It then reparents objects under folder-marker objects found in the same bucket, and saves the
 * rows sorted by region. The results are returned as entity-name and file-path pairs. Bucket and
 * object entities are filled in place across these steps, so ParentKey and the object lists are
 * only final after RemapParentKeys.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Torlatro.Ingestion.Core.Provider.Providers.Amazon_S3.Entity;
using Torlatro.Ingestion.Core.Provider.Providers.Amazon_S3.Descriptor;
using Torlatro.Ingestion.Shared.Common;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Torlatro.Ingestion.Core.Provider.Providers.Amazon_S3;

/// <summary>
/// Each Process call rebuilds the whole inventory from S3 and rewrites the output files; nothing
/// from an earlier call is kept in fields.
/// </summary>
public class AmazonS3Processor
{
    /// <summary>
    /// Directory that receives one JSON file per entity, named after the entity key.
    /// </summary>
    private readonly string _outPath;

    private readonly ILogger<AmazonS3Processor> _logger;
    /// <summary>
    /// Supplies the AWS account id used in every entity and the connection name used as the
    /// account's Name.
    /// </summary>
    private readonly AmazonS3ConnectionOptions _options;

    private readonly Dictionary<string, IAmazonS3> _clients;

    /// <summary>
    /// The client map is keyed by region name; a bucket is read only through the client of its region.
    /// </summary>
    public AmazonS3Processor(ILogger<AmazonS3Processor> logger, string outPath, AmazonS3ConnectionOptions connectionOptions, Dictionary<string, IAmazonS3> clients)
    {
        _logger = logger;
        _outPath = outPath;
        _options = connectionOptions;

        _clients = clients;
    }

    public async Task<IReadOnlyCollection<(string key, string path)>> Process()
    {
        var entities = new List<(string key, string path)>();

        AmazonS3Account account = GetAccount();
        // The account file is written before any S3 request, so it exists even if bucket listing
        // later throws.
        entities.Add(SaveEntity([account.ToRow()], AmazonS3EntityKey.Account));

        // The account's UniqueId becomes every bucket's ParentKey.
        List<AmazonS3Bucket> buckets = await GetBuckets(_clients, account.UniqueId);

        // This must run after all buckets' objects are collected and before ToRow is called, so
        // reparented keys are in place when rows are built. Folders and files share one id set, so
        // a file can hang under a folder marker and a folder under another folder.
        RemapParentKeys([.. buckets.SelectMany(x => x.FolderObjects), .. buckets.SelectMany(x => x.FileObjects)]);

        IEnumerable<AmazonS3FileObject> fileObjects = buckets.SelectMany(x => x.FileObjects);
        IEnumerable<AmazonS3FolderObject> folderObjects = buckets.SelectMany(x => x.FolderObjects);
        // LINQ OrderBy is stable, so within one region buckets and objects keep the order in which
        // they were listed.
        entities.Add(SaveEntity([.. buckets.OrderBy(x => x.Region).Select(x => x.ToRow())], AmazonS3EntityKey.Bucket));
        entities.Add(SaveEntity([.. fileObjects.OrderBy(x => x.Region).Select(x => x.ToRow())], AmazonS3EntityKey.FileObject));
        entities.Add(SaveEntity([.. folderObjects.OrderBy(x => x.Region).Select(x => x.ToRow())], AmazonS3EntityKey.FolderObject));

        return entities;
    }

    private AmazonS3Account GetAccount()
    {
        // The id is "<account short name>:<account id>", and Region is fixed to "global" because
        // the account is not tied to a region.
        return new AmazonS3Account
        {
            UniqueId = $"{AmazonS3EntityKey.Account.ShortName}:{_options.AwsAccountId}",
            Name = _options.ConnectionName,
            Path = _options.AwsAccountId,
            AwsAcountId = _options.AwsAccountId,
            Region = "global"
        };
    }

    private async Task<List<AmazonS3Bucket>> GetBuckets(Dictionary<string, IAmazonS3> clients, string parentKey)
    {
        var finalBuckets = new List<AmazonS3Bucket>();

        // Every client runs ListBuckets on its own and keeps only the buckets of its own region.
        foreach (var (clientRegion, client) in clients)
        {
            // Each client does its own listing, and each listed bucket then costs one location
            // request per client.
            var buckets = await client.ListBucketsAsync();

            foreach (S3Bucket bucket in buckets.Buckets)
            {
                GetBucketLocationResponse location = await client.GetBucketLocationAsync(bucket.BucketName);

                // A null location response leaves the bucket out entirely.
                if (location is null) continue;


                // S3 reports no location constraint for buckets in us-east-1 (the SDK gives an
                // empty value), so a missing or empty value is read as that region.
                string awsRegion = string.IsNullOrEmpty(location.Location?.Value) ? "us-east-1" : location.Location.Value;
                // Buckets of other regions are skipped before any metadata or object calls are made
                // for them.
                if (awsRegion != clientRegion) continue;

                AmazonS3Bucket newBucket = await GetBucket(bucket, awsRegion, client, parentKey);
                finalBuckets.Add(newBucket);
            }
        }

        return finalBuckets;
    }

    private async Task<AmazonS3Bucket> GetBucket(S3Bucket bucket, string region, IAmazonS3 client, string parentKey)
    {
        string bucketName = bucket.BucketName;

        // Bucket ids include the region after the name, for example "<bucket short
        // name>:logs:eu-west-1".
        var newBucket = new AmazonS3Bucket
        {
            UniqueId = $"{AmazonS3EntityKey.Bucket.ShortName}:{bucket.BucketName}:{region}",
            ParentKey = parentKey,
            Name = bucketName,
            Path = bucketName,
            AwsAcountId = _options.AwsAccountId,
            Region = region,
            LastModified = bucket.CreationDate
        };

        // Metadata is gathered before the object walk and stored as one serialized JSON string.
        JObject metadata = await GetBucketMetadata(client, newBucket);
        newBucket.Metadata = JsonConvert.SerializeObject(metadata);

        // Fills the bucket's own FolderObjects and FileObjects lists in place rather than
        // returning them.
        await GetBucketObjects(client, newBucket);

        return newBucket;
    }

    internal async Task<JObject> GetBucketMetadata(IAmazonS3 client, AmazonS3Bucket bucket)
    {
        // Each aspect sits in its own try block, so one failed or absent configuration writes a
        // default for that key and the remaining aspects are still read.
        var metadata = new JObject();

        try
        {
            var versioning = await client.GetBucketVersioningAsync(bucket.Name);
            if (versioning != null)
            {
                // A null status becomes "Unknown", so is_versioned is true only for exactly
                // "Enabled"; "Suspended" or "Unknown" give false, while null is used only when the
                // read fails.
                string status = versioning.VersioningConfig.Status?.Value ?? "Unknown";
                metadata["versioning_status"] = status;
                metadata["is_versioned"] = status == "Enabled";
                metadata["mfa_delete"] = versioning.VersioningConfig.EnableMfaDelete;
            }
        }
        catch (Exception ex)
        {
            LogMetadataReadFailure(ex, "versioning", bucket.Name);
            metadata["versioning_status"] = "Unknown";
            metadata["is_versioned"] = null;
        }

        try
        {
            var encryption = await client.GetBucketEncryptionAsync(new GetBucketEncryptionRequest { BucketName = bucket.Name });
            if (encryption != null)
            {
                // Stored as a JSON string, not a nested object; is_encrypted is true for any
                // non-null response and null when the read fails.
                metadata["encryption"] = JsonConvert.SerializeObject(encryption.ServerSideEncryptionConfiguration);
                metadata["is_encrypted"] = true;
            }
            else
            {
                metadata["is_encrypted"] = false;
            }
        }
        catch (Exception ex)
        {
            LogMetadataReadFailure(ex, "encryption", bucket.Name);
            metadata["is_encrypted"] = null;
        }

        try
        {
            var tags = await client.GetBucketTaggingAsync(new GetBucketTaggingRequest { BucketName = bucket.Name });
            if (tags != null)
            {
                var tagList = new JObject();
                foreach (var tag in tags.TagSet)
                {
                    // The indexer overwrites, so if a key repeated, the last value would win.
                    tagList[tag.Key] = tag.Value;
                }
                metadata["tags"] = tagList;
            }
        }
        catch (Exception ex)
        {
            LogMetadataReadFailure(ex, "tags", bucket.Name);
            metadata["tags"] = new JObject();
        }

        try
        {
            var lifecycle = await client.GetLifecycleConfigurationAsync(bucket.Name);
            // Any null in the chain produces an empty array; a rule without a filter prefix gets
            // "" and one without an expiration gets a null ExpirationDays.
            metadata["lifecycle_rules"] = new JArray(lifecycle?.Configuration?.Rules?.Select(r => new JObject
            {
                ["ID"] = r.Id,
                ["Prefix"] = r.Filter?.Prefix ?? "",
                ["Status"] = r.Status.Value,
                ["ExpirationDays"] = r.Expiration?.Days
            }) ?? Array.Empty<JObject>());
        }
        catch (Exception ex)
        {
            LogMetadataReadFailure(ex, "lifecycle", bucket.Name);
            metadata["lifecycle_rules"] = new JArray();
        }

        try
        {
            var cors = await client.GetCORSConfigurationAsync(new GetCORSConfigurationRequest { BucketName = bucket.Name });
            if (cors != null)
            {
                // The rules are kept as a serialized string, while a failed read stores an empty
                // array instead.
                metadata["cors_rules"] = JsonConvert.SerializeObject(cors.Configuration.Rules);
            }
            else
            {
                metadata["cors_rules"] = null;
            }
        }
        catch (Exception ex)
        {
            LogMetadataReadFailure(ex, "cors", bucket.Name);
            metadata["cors_rules"] = new JArray();
        }

        try
        {
            var website = await client.GetBucketWebsiteAsync(bucket.Name);
            if (website != null)
            {
                metadata["website_config"] = new JObject
                {
                    ["index_document"] = website.WebsiteConfiguration.IndexDocumentSuffix,
                    ["error_document"] = website.WebsiteConfiguration.ErrorDocument,
                    ["redirect_all_requests"] = JsonConvert.SerializeObject(website.WebsiteConfiguration.RedirectAllRequestsTo)
                };
            }
        }
        catch (Exception ex)
        {
            LogMetadataReadFailure(ex, "website", bucket.Name);
            metadata["website_config"] = new JObject();
        }

        try
        {
            var notifications = await client.GetBucketNotificationAsync(bucket.Name);
            if (notifications != null)
            {
                // Only the number of each kind of notification target is recorded, not the targets
                // themselves.
                metadata["notification"] = new JObject
                {
                    ["lambda_configurations"] = notifications.LambdaFunctionConfigurations.Count,
                    ["queue_configurations"] = notifications.QueueConfigurations.Count,
                    ["topic_configurations"] = notifications.TopicConfigurations.Count
                };
            }
        }
        catch (Exception ex)
        {
            LogMetadataReadFailure(ex, "notification", bucket.Name);
            metadata["notifications"] = new JObject();
        }

        try
        {
            var logging = await client.GetBucketLoggingAsync(bucket.Name);
            metadata["access_login"] = logging != null
                ? new JObject
                {
                    ["target_bucket"] = logging.BucketLoggingConfig.TargetBucketName,
                    ["target_prefix"] = logging.BucketLoggingConfig.TargetPrefix
                }
                : new JObject();
        }
        catch (Exception ex)
        {
            LogMetadataReadFailure(ex, "logging", bucket.Name);
            metadata["access_login"] = new JObject();
        }

        try
        {
            var replication = await client.GetBucketReplicationAsync(new GetBucketReplicationRequest { BucketName = bucket.Name });
            // A missing configuration, missing rule list or failed read all yield 0 rules.
            metadata["replication_rules"] = replication?.Configuration?.Rules?.Count ?? 0;
        }
        catch (Exception ex)
        {
            LogMetadataReadFailure(ex, "replication", bucket.Name);
            metadata["replication_rules"] = 0;
        }

        try
        {
            var publicAccess = await client.GetPublicAccessBlockAsync(new GetPublicAccessBlockRequest { BucketName = bucket.Name });
            if (publicAccess != null)
            {
                metadata["public_access_block"] = JsonConvert.SerializeObject(publicAccess.PublicAccessBlockConfiguration);
            }
            else
            {
                metadata["public_access_block"] = new JObject();
            }
        }
        catch (Exception ex)
        {
            LogMetadataReadFailure(ex, "public_access_block", bucket.Name);
            metadata["public_access_block"] = new JObject();
        }

        try
        {
            // Any non-null response counts as having a policy; a failed read also gives false, so
            // false does not separate "no policy" from "could not read".
            var policy = await client.GetBucketPolicyAsync(bucket.Name);
            if (policy != null)
            {
                metadata["has_bucket_policy"] = true;
            }
            else
            {
                metadata["has_bucket_policy"] = false;
            }
        }
        catch (Exception ex)
        {
            LogMetadataReadFailure(ex, "bucket_policy", bucket.Name);
            metadata["has_bucket_policy"] = false;
        }

        try
        {
            var payment = await client.GetBucketRequestPaymentAsync(bucket.Name);
            if (payment != null)
            {
                // The whole response object is serialized, not only the payer setting.
                metadata["request_payment"] = JsonConvert.SerializeObject(payment);
            }
            else
            {
                metadata["request_payment"] = "Unknown";
            }
        }
        catch (Exception ex)
        {
            LogMetadataReadFailure(ex, "request_payment", bucket.Name);
            metadata["request_payment"] = "Unknown";
        }

        return metadata;
    }

    private void LogMetadataReadFailure(Exception e, string aspect, string bucketName)
    {
        // Absent configurations are expected for most buckets, so they are logged at Debug and
        // only other failures reach Warning.
        if (e is AmazonS3Exception s3 && IsConfigurationAbsent(s3))
        {
            _logger.LogDebug(e, "S3: no {MetadataAspect} configured for bucket {Bucket}", aspect, bucketName);
            return;
        }

        _logger.LogWarning(e, "S3: failed to read bucket {MetadataAspect} for {Bucket}; using default value", aspect, bucketName);
    }

    private static bool IsConfigurationAbsent(AmazonS3Exception e)
    {
        // For example, a 404 or the error code "NoSuchLifecycleConfiguration" counts as absent,
        // while "AccessDenied" with status 403 does not and gets a warning.
        if (e.StatusCode == HttpStatusCode.NotFound)
        {
            return true;
        }

        string errorCode = e.ErrorCode;
        return errorCode != null
            && (errorCode.StartsWith("NoSuch", StringComparison.OrdinalIgnoreCase)
                || errorCode.Contains("NotFound", StringComparison.OrdinalIgnoreCase));
    }

    private async Task GetBucketObjects(IAmazonS3 client, AmazonS3Bucket bucket)
    {
        // The paginator follows continuation tokens, so objects from every page are streamed in
        // one loop.
        var paginator = client.Paginators.ListObjectsV2(new ListObjectsV2Request { BucketName = bucket.Name });

        await foreach (var s3Object in paginator.S3Objects)
        {
            // The pattern binds to Size only: "logs/" with size 0 or no size is a folder, but
            // "logs/" with size 10 is treated as a file.
            var isFolder = s3Object.Key.EndsWith('/') && s3Object.Size is 0 or null;

            if (isFolder)
            {
                AmazonS3FolderObject folder = GetFolderObject(s3Object, bucket);
                bucket.FolderObjects.Add(folder);
                continue;
            }

            // Objects are processed one at a time, and each file costs at least one HEAD request.
            AmazonS3FileObject file = await GetFileObject(s3Object, bucket, client);
            bucket.FileObjects.Add(file);
        }
    }

    private AmazonS3FolderObject GetFolderObject(S3Object s3Object, AmazonS3Bucket bucket)
    {
        string key = s3Object.Key;
        // Folder ids carry bucket name and full key, trailing slash included, which is the form
        // GetPotentialParentKey produces.
        string uniqueId = $"{AmazonS3EntityKey.FolderObject.ShortName}:{bucket.Name}:{key}";

        // Trimming first keeps a folder key's trailing slash from adding an empty last segment.
        // For example, "a/b/" gives ["a","b"], so Name is "b" and the potential parent is "<folder
        // short name>:<bucket>:a/".
        string[] parts = key.Trim('/').Split('/');
        return new AmazonS3FolderObject
        {
            UniqueId = uniqueId,
            ParentKey = bucket.UniqueId,
            PotentialParentKey = GetPotentialParentKey(parts, bucket),
            Name = parts[^1],
            Path = key,
            AwsAccountId = _options.AwsAccountId,
            Region = bucket.Region,
            BucketName = bucket.Name,
            Size = 0,
            LastModified = s3Object.LastModified,
            ETag = s3Object.ETag,
            StorageClass = s3Object.StorageClass
        };
    }

    private async Task<AmazonS3FileObject> GetFileObject(S3Object s3Object, AmazonS3Bucket bucket, IAmazonS3 client)
    {
        string key = s3Object.Key;
        // File ids hold the bucket name and the key, without the region, unlike bucket ids.
        string uniqueId = $"{AmazonS3EntityKey.FileObject.ShortName}:{bucket.Name}:{s3Object.Key}";

        // "a/b/c.txt" splits to ["a","b","c.txt"], so Name is "c.txt" and the potential parent is
        // the "a/b/" folder id.
        string[] parts = key.Trim('/').Split('/');
        var obj = new AmazonS3FileObject
        {
            UniqueId = uniqueId,
            ParentKey = bucket.UniqueId,
            PotentialParentKey = GetPotentialParentKey(parts, bucket),
            Name = parts[^1],
            Path = key,
            AwsAccountId = _options.AwsAccountId,
            Region = bucket.Region,
            BucketName = bucket.Name,
            Size = s3Object.Size,
            LastModified = s3Object.LastModified,
            ETag = s3Object.ETag,
            StorageClass = s3Object.StorageClass
        };

        // Unlike the tag read below, a failing HEAD request is not caught here and propagates out
        // through Process.
        var headObject = await client.GetObjectMetadataAsync(new GetObjectMetadataRequest
        {
            BucketName = bucket.Name,
            Key = key
        });

        if (headObject is not null)
        {
            obj.ContentType = headObject.Headers.ContentType;
            obj.ServerSideEncryption = headObject.ServerSideEncryptionMethod?.Value;
            obj.VersionId = headObject.VersionId;

            // User metadata is copied into a plain dictionary only when at least one key exists;
            // otherwise Metadata stays unset.
            if (headObject.Metadata is not null && headObject.Metadata.Keys.Count > 0)
            {
                var metadataDict = headObject.Metadata.Keys.ToDictionary(k => k, k => headObject.Metadata[k]);
                obj.Metadata = JsonConvert.SerializeObject(metadataDict);
            }

            // The tagging request is skipped when HEAD reports no tags, saving one call per
            // untagged file.
            if (headObject.TagsCount > 0)
            {
                try
                {
                    var tags = await client.GetObjectTaggingAsync(new GetObjectTaggingRequest
                    {
                        BucketName = bucket.Name,
                        Key = key
                    });
                    if (tags.Tagging.Count > 0)
                    {
                        var tagDict = tags.Tagging.ToDictionary(t => t.Key, t => t.Value);
                        obj.Tags = JsonConvert.SerializeObject(tagDict);
                    }
                }
                catch (AmazonS3Exception ex)
                {
                    // Only S3 errors are caught; the file is still returned without tags.
                    _logger.LogWarning(ex, "Failed to read tags for {Bucket}/{Key}", bucket.Name, key);
                }
            }
        }

        return obj;
    }

    /// <summary>
    /// For keys with no folder segment this returns the bucket's UniqueId. For "a/b/c.txt" it
    /// returns "&lt;folder short name&gt;:&lt;bucket&gt;:a/b/", the id a folder marker "a/b/" in
    /// the same bucket would get.
    /// </summary>
    private static string GetPotentialParentKey(string[] parts, AmazonS3Bucket bucket)
    {
        if (parts.Length > 1)
        {
            string parentKey = string.Join("/", parts.Take(parts.Length - 1)) + "/";
            return $"{AmazonS3EntityKey.FolderObject.ShortName}:{bucket.Name}:{parentKey}";
        }

        return bucket.UniqueId;
    }

    private static void RemapParentKeys(List<AmazonS3FolderObject> objects)
    {
        // Ids from all buckets go into one set, but because ids contain the bucket name, matches
        // only happen within a bucket.
        var allIds = objects.Select(o => o.UniqueId).ToHashSet();

        foreach (var obj in objects)
        {
            // A parent moves only to the direct folder marker. For example, "a/b/c.txt" goes under
            // "a/b/" if that marker exists. If only "a/" exists, the file stays under the bucket
            // rather than climbing to "a/".
            if (obj.PotentialParentKey != obj.ParentKey && allIds.Contains(obj.PotentialParentKey))
            {
                obj.ParentKey = obj.PotentialParentKey;
            }
        }
    }

    private (string key, string path) SaveEntity(List<object[]> rows, AmazonS3EntityKey entityKey)
    {
        // The entity name becomes the file name, and ChangeExtension then sets ".json", replacing
        // any extension-like suffix in the name.
        var path = Path.Combine(_outPath, $"{entityKey.Name}");
        path = Path.ChangeExtension(path, ".json");

        using StreamWriter sw = File.CreateText(path);
        using JsonTextWriter writer = new(sw)
        {
            Formatting = Formatting.Indented
        };

        var serializer = new JsonSerializer();
        // Default serializer settings write the rows as an array of arrays, one inner array per
        // entity.
        serializer.Serialize(writer, rows);

        return (entityKey.Name, path);
    }
}
