/*
 * Defines the two S3 authentication choices as smart-enum values named by their lower-cased member
 * names, so Keys is "keys" and Role is "role".
 */
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Amazon_S3;

public sealed class AmazonAuthenticationType : SmartEnum<AmazonAuthenticationType>
{
    public static readonly AmazonAuthenticationType Keys = new(nameof(Keys).ToLowerInvariant(), 1);
    public static readonly AmazonAuthenticationType Role = new(nameof(Role).ToLowerInvariant(), 2);

    public AmazonAuthenticationType(string name, int value) : base(name, value)
    {
    }
}
