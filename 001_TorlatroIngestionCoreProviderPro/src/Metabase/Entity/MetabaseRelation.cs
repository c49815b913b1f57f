using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Metabase.Entity;

/// <summary>
/// Relation row the Metabase source emits: a source object key, a source-reported relation-type key
/// and a target object key.
/// </summary>
public sealed class MetabaseRelation : IRowable
{
    /// <summary>
    /// Relation-type keys written into Name; the upload side expects these values.
    /// </summary>
    public const string UsedIn = "core_used_in";
    public const string FromDatabase = "core_metabase_from_database";
    public const string HasDataSource = "core_hasDataSource";

    /// <summary>Stable key of the relation; not a serialized property.</summary>
    public string UniqueId { get; init; } = string.Empty;

    /// <summary>Source object key (Metabase entity URI, unprefixed).</summary>
    public string FromObjectKey { get; init; } = null!;

    /// <summary>Source-reported relation-type key.</summary>
    public string Name { get; init; } = null!;

    /// <summary>Target object key (Metabase entity URI, unprefixed).</summary>
    public string ToObjectKey { get; init; } = null!;

    /// <summary>
    /// Only three values: UniqueId is left out of the uploaded row by design.
    /// </summary>
    public object?[] ToRow() =>
    [
        FromObjectKey,
        Name,
        ToObjectKey,
    ];
}
