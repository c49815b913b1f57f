/*
 * Carries one scanned storage credential and flattens it into a row.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.Databricks.Entity;

public sealed class DatabricksStorageCredential : Common.IRowable
{
    public string UniqueId { get; init; }
    public string ParentKey { get; init; }
    public string Name { get; init; }

    /// <summary>
    /// Additional properties. ORDERING IS THE COLUMN CONTRACT – append only, never reorder.
    /// </summary>
    public string Comment { get; init; }
    public string Owner { get; init; }
    public string CreatedAt { get; init; }
    public string UpdatedAt { get; init; }

    public string WebUrl { get; init; }

    /// <summary>
    /// Returns 8 values in declaration order, ending with WebUrl; new columns go only after it.
    /// </summary>
    public object[] ToRow()
    {
        return new object[] { UniqueId, ParentKey, Name, Comment, Owner, CreatedAt, UpdatedAt, WebUrl };
    }
}
