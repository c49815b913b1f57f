/*
 * Lists the four S3 entity kinds as smart-enum values, each with a full name, a short name and a
 * number from 1 to 4.
 */
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Amazon_S3.Descriptor;

public class AmazonS3EntityKey : SmartEnum<AmazonS3EntityKey>
{
    public static readonly AmazonS3EntityKey Account = new("core_amazon_s3_account", "account", 1);
    public static readonly AmazonS3EntityKey Bucket = new("core_amazon_s3_bucket", "bucket", 2);
    public static readonly AmazonS3EntityKey FileObject = new("core_amazon_s3_file_object", "file", 3);
    public static readonly AmazonS3EntityKey FolderObject = new("core_amazon_s3_folder_object", "folder", 4);
    public string ShortName { get; }

    /// <summary>
    /// The private constructor keeps new values inside this class; ShortName is stored beside the
    /// name and number passed to the base.
    /// </summary>
    private AmazonS3EntityKey(string name, string shortName, int key) : base(name, key)
    {
        ShortName = shortName;
    }
}
