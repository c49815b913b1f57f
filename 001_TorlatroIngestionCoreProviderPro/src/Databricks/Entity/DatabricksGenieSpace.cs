/*
 * Carries one scanned Genie space and flattens it into a row.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.Databricks.Entity;

public sealed class DatabricksGenieSpace : Common.IRowable
{
    public string UniqueId { get; init; }
    public string ParentKey { get; init; }
    public string Title { get; init; }

    /// <summary>
    /// Additional properties. ORDERING IS THE COLUMN CONTRACT – append only, never reorder.
    /// </summary>
    public string SpaceId { get; init; }
    public string Description { get; init; }
    public string WarehouseId { get; init; }

    public string ParentPath { get; init; }

    public string RunAsType { get; init; }

    public string Instructions { get; init; }

    public string CreatedAt { get; init; }
    public string UpdatedAt { get; init; }
    public string WebUrl { get; init; }

    /// <summary>
    /// Returns 12 values in declaration order; Title fills the third position that the sibling
    /// entities give to Name, and new columns may only be appended after WebUrl.
    /// </summary>
    public object[] ToRow()
    {
        return new object[] { UniqueId, ParentKey, Title, SpaceId, Description, WarehouseId, ParentPath,
                RunAsType, Instructions, CreatedAt, UpdatedAt, WebUrl };
    }
}
