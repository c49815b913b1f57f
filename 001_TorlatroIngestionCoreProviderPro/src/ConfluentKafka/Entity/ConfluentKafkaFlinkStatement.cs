/*
 * Carries a Flink statement's fields as init-only properties; ToRow emits all ten values in
 * declaration order. SourceTables and SinkTables are single strings rather than collections, so
 * they enter the row as they were set.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.ConfluentKafka.Entity;

public sealed class ConfluentKafkaFlinkStatement : IRowable
{
    public string UniqueId { get; init; }
    public string ParentKey { get; init; }
    public string Name { get; init; }
    public string SqlKind { get; init; }
    public string Status { get; init; }
    public string ComputePoolId { get; init; }
    public string Principal { get; init; }
    public string SqlText { get; init; }
    public string SourceTables { get; init; }
    public string SinkTables { get; init; }

    public object[] ToRow() => [UniqueId, ParentKey, Name, SqlKind, Status, ComputePoolId, Principal, SqlText, SourceTables, SinkTables];
}
