/*
 * Carries a schema's summary fields; LatestVersion and VersionCount are nullable ints that reach
 * the row as null when not set. ToRow emits all eight values in declaration order.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.ConfluentKafka.Entity;

public sealed class ConfluentKafkaSchema : IRowable
{
    public string UniqueId { get; init; }
    public string ParentKey { get; init; }
    public string Name { get; init; }
    public string SchemaType { get; init; }
    public string Compatibility { get; init; }
    public int? LatestVersion { get; init; }
    public int? VersionCount { get; init; }
    public string LinkedTopic { get; init; }

    public object[] ToRow() => [UniqueId, ParentKey, Name, SchemaType, Compatibility, LatestVersion, VersionCount, LinkedTopic];
}
