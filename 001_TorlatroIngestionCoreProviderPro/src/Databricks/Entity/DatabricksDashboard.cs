/*
 * Carries one scanned dashboard and flattens it into a row.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.Databricks.Entity;

public sealed class DatabricksDashboard : Common.IRowable
{
    public string UniqueId { get; init; }
    public string ParentKey { get; init; }
    public string Name { get; init; }

    /// <summary>
    /// Additional properties. ORDERING IS THE COLUMN CONTRACT – append only, never reorder.
    /// </summary>
    public string DashboardId { get; init; }
    public string WarehouseId { get; init; }

    public string ParentPath { get; init; }

    public string CreateTime { get; init; }

    public string UpdateTime { get; init; }

    public string LifecycleState { get; init; }

    public string Path { get; init; }
    public string WebUrl { get; init; }

    /// <summary>
    /// Returns 11 values: UniqueId, ParentKey and Name, then the remaining properties in
    /// declaration order, which is the column order consumers rely on.
    /// </summary>
    public object[] ToRow()
    {
        return new object[] { UniqueId, ParentKey, Name, DashboardId, WarehouseId, ParentPath, CreateTime,
                UpdateTime, LifecycleState, Path, WebUrl };
    }
}
