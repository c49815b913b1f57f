/*
 * Gives S3 a settings type with no fields and one shared Default instance.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Amazon_S3;

public class AmazonS3Settings : ISetting<AmazonS3Settings>
{
    public static AmazonS3Settings Default { get; } = new();
}
