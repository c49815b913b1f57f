/*
 * Prefixes stream names with "ingestion_cloud." unless already prefixed, so resolving twice
 * changes nothing.
 */
namespace Torlatro.Ingestion.Communication.Core.Interfaces;

public sealed class DefaultEventStreamResolver : IEventStreamNameResolver
{
    private const string Prefix = "ingestion_cloud";

    public string Get(string streamName)
    {
        return streamName.StartsWith(Prefix) ? streamName : $"{Prefix}.{streamName}";
    }
}
