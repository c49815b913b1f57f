using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.ConfluentKafka.Entity;

public sealed class ConfluentKafkaCluster : IRowable
{
    public string UniqueId { get; init; }
    public string Name { get; init; }
    public string ClusterId { get; init; }
    public string EnvironmentId { get; init; }

    /// <summary>
    /// The cluster is the root, so its parent column stays empty.
    /// </summary>
    public object[] ToRow() => [UniqueId, null, Name, ClusterId, EnvironmentId];
}
