/*
 * Holds one Metabase card as flat properties and turns it into an output row through ToRow.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Metabase.Entity;

public class MetabaseCard : IRowable
{
    public string UniqueId { get; init; } = null!;

    public string ParentKey { get; init; } = null!;

    public string? Name { get; init; }

    public string? Description { get; init; }

    public bool? Archived { get; init; }

    public string? QueryType { get; init; }

    public int? DatabaseId { get; init; }

    public int? TableId { get; init; }

    public int? CollectionId { get; init; }

    public int? CreatorId { get; init; }

    public int? MadePublicById { get; init; }

    public bool? EnableEmbedding { get; init; }

    public string? EntityId { get; init; }

    public DateTime? CreatedAt { get; init; }

    public DateTime? UpdatedAt { get; init; }

    public string? PublicUuid { get; init; }

    public int? CacheTtl { get; init; }

    public string? ResultMetadata { get; init; }

    public string? Type { get; init; }

    public string? Url { get; init; }

    public string? ModeratedStatus { get; init; }

    /// <summary>
    /// Unlike the init-only properties above, QuerySql and QuerySqlKind have setters, so they can
    /// be filled in after the card object has been built.
    /// </summary>
    public string? QuerySql { get; set; }
    public string? QuerySqlKind { get; set; }

    public bool IsDashboardCard() => ParentKey.StartsWith(MetabaseEntityKey.Dashboard.ShortName ?? "");
    
    /// <summary>
    /// Values come out in the same order as the properties are declared. Missing values stay as
    /// null entries, so every row has the same length and column positions.
    /// </summary>
    public object?[] ToRow()
        => [UniqueId, ParentKey, Name, Description, Archived, QueryType, DatabaseId, TableId, CollectionId, CreatorId, MadePublicById, EnableEmbedding, EntityId, CreatedAt, UpdatedAt, PublicUuid, CacheTtl, ResultMetadata, Type, Url, ModeratedStatus, QuerySql, QuerySqlKind];
}
