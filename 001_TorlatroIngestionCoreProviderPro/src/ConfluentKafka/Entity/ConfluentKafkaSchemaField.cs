/*
 * Carries one schema field's properties; ToRow emits all nine in declaration order. IsNullable and
 * OrdinalPosition are nullable, so an unset value reaches the row as null rather than false or
 * zero.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.ConfluentKafka.Entity;

public sealed class ConfluentKafkaSchemaField : IRowable
{
    public string UniqueId { get; init; }
    public string ParentKey { get; init; }
    public string Name { get; init; }
    public string FieldPath { get; init; }
    public string FieldType { get; init; }
    public bool? IsNullable { get; init; }
    public string DefaultValue { get; init; }
    public string Doc { get; init; }
    public int? OrdinalPosition { get; init; }

    public object[] ToRow() => [UniqueId, ParentKey, Name, FieldPath, FieldType, IsNullable, DefaultValue, Doc, OrdinalPosition];
}
