namespace Torlatro.Ingestion.Core.Provider.Providers.Databricks.Entity;

/// <summary>
/// A column of a metric view; the ToRow order is the column contract.
/// </summary>
public sealed class DatabricksMetricViewColumn : Common.IRowable
{
    public string UniqueId { get; init; }
    public string ParentKey { get; init; }
    public string Name { get; init; }

    /// <summary>
    /// Additional properties. ORDERING IS THE COLUMN CONTRACT – append only, never reorder.
    /// </summary>
    public string Kind { get; init; }
    public string FullDataType { get; init; }
    public string Comment { get; init; }
    public string DisplayName { get; init; }
    public string Synonyms { get; init; }

    /// <summary>Raw "format" object, emitted verbatim.</summary>
    public string FormatJson { get; init; }
    /// <summary>
    /// FormatJson is the last column, and new fields go after it.
    /// </summary>
    public object[] ToRow()
    {
        return new object[] { UniqueId, ParentKey, Name, Kind, FullDataType, Comment, DisplayName, Synonyms, FormatJson };
    }
}
