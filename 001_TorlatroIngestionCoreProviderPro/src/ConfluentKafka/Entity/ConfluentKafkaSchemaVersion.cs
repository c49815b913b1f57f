using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.ConfluentKafka.Entity;

/// <summary>
/// One row per (subject, version) pair, distinct from the umbrella
/// ConfluentKafkaSchema row.
/// </summary>
public sealed class ConfluentKafkaSchemaVersion : IRowable
{
    public string UniqueId { get; init; }
    public string ParentKey { get; init; }
    public string Name { get; init; }
    public string Subject { get; init; }
    public int? Version { get; init; }
    public int? SchemaId { get; init; }
    public string SchemaType { get; init; }

    /// <summary>
    /// Version and SchemaId are nullable and pass through as null, not zero, when absent.
    /// </summary>
    public object[] ToRow() => [UniqueId, ParentKey, Name, Subject, Version, SchemaId, SchemaType];
}
