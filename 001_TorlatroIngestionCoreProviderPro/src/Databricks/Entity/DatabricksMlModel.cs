/*
 * Carries one scanned ML model and flattens it into a row.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.Databricks.Entity;

public sealed class DatabricksMlModel : Common.IRowable
{
    public string UniqueId { get; init; }
    public string ParentKey { get; init; }
    public string Name { get; init; }

    /// <summary>
    /// Additional properties. ORDERING IS THE COLUMN CONTRACT – append only, never reorder.
    /// </summary>
    public string Catalog { get; init; }
    public string Schema { get; init; }
    public string Comment { get; init; }
    public string Owner { get; init; }
    public string CreatedAt { get; init; }
    public string UpdatedAt { get; init; }
    public string StorageLocation { get; init; }
    public string WebUrl { get; init; }

    /// <summary>
    /// Returns 11 values in declaration order: UniqueId, ParentKey and Name first, then Catalog
    /// through WebUrl; new columns go only after WebUrl.
    /// </summary>
    public object[] ToRow()
    {
        return new object[] { UniqueId, ParentKey, Name, Catalog, Schema, Comment, Owner, CreatedAt,
                UpdatedAt, StorageLocation, WebUrl };
    }
}
