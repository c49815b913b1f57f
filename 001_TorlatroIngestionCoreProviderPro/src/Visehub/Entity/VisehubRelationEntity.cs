/*
 * Represents one typed edge between two object keys and turns it into a three-column row. Its
 * unique id interpolates all three values, so a null part becomes an empty segment.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Visehub.Entity;

public sealed class VisehubRelationEntity : IRowable
{
    public string? FromObjectKey { get; init; }
    public string? ToObjectKey { get; init; }
    public string? RelationTypeKey { get; init; }

    // yaml unique_ids: from-to-type joined by the toolkit's unique-id arrow.
    public string? UniqueId => $"{FromObjectKey}→{ToObjectKey}→{RelationTypeKey}";

    public object?[] ToRow() => new object?[] { FromObjectKey, ToObjectKey, RelationTypeKey };
}
