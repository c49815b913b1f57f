/*
 * Holds one connector found in a Confluent scan and flattens it, through ToRow, into a fixed-order
 * row whose second column is the key of the entity it belongs to.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.ConfluentKafka.Entity;

public sealed class ConfluentKafkaConnector : IRowable
{
    public string UniqueId { get; init; }
    public string ParentKey { get; init; }
    public string Name { get; init; }
    public string ConnectorType { get; init; }
    public string ConnectorClass { get; init; }
    public string State { get; init; }
    public string Topics { get; init; }

    public object[] ToRow() => [UniqueId, ParentKey, Name, ConnectorType, ConnectorClass, State, Topics];
}
