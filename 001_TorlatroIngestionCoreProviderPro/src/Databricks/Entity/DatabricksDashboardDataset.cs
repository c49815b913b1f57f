namespace Torlatro.Ingestion.Core.Provider.Providers.Databricks.Entity;

/// <summary>
/// Output row for a dataset inside a dashboard.
/// </summary>
public sealed class DatabricksDashboardDataset : Common.IRowable
{
    public string UniqueId { get; init; }
    public string ParentKey { get; init; }
    public string Name { get; init; }

    /// <summary>
    /// Additional properties. ORDERING IS THE COLUMN CONTRACT – append only, never reorder.
    /// </summary>
    public string InternalName { get; init; }
    public string QueryText { get; init; }

    /// <summary>
    /// Five columns; QueryText stays last, and new fields go after it.
    /// </summary>
    public object[] ToRow()
    {
        return new object[] { UniqueId, ParentKey, Name, InternalName, QueryText };
    }
}
