/*
 * Sheet layout from the engine, with charts attached afterwards by WebsocketWrapper.GetSheets.
 * UsedFields merges the dimension and measure titles from every chart's hypercube into one set, so
 * a title used in several charts appears once. ToRow keeps the sheet's metadata and reduces its
 * cells to a count. Chart contents do not appear in the row.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Qlik.Entity;

public class Sheet : IRowable
{
    public string? AppId { get; set; }
    public QInfo? QInfo { get; set; }
    public QMeta? QMeta { get; set; }
    public object? QSelectionInfo { get; set; }
    public SheetThumbnail? Thumbnail { get; set; }
    public int Columns { get; set; }
    public int Rows { get; set; }
    public List<Cell>? Cells { get; set; }
    public List<Chart>? charts { get; set; }
    public string? GridMode { get; set; }

    /// <summary>
    /// For AppId "a1" and sheet id "s7" this gives "a1-s7". A missing QInfo leaves "a1-".
    /// </summary>
    public string UniqueId => $"{AppId}-{QInfo?.QId}";

    /// <summary>
    /// Gives an empty set when charts is null or empty.
    /// </summary>
    public HashSet<string> UsedFields()
    {
        var result = new HashSet<string>();
        if (charts is { Count: > 0 })
        {
            foreach (var chart in charts)
            {
                result.UnionWith(chart.UsedFields());
            }
        }

        return result;
    }

    /// <summary>
    /// Each QMeta column is null when QMeta is missing. Cells becomes only its count.
    /// </summary>
    public object[] ToRow() => [
        UniqueId, AppId, QInfo?.QType, QMeta?.Title, QMeta?.Description, QMeta?.ResourceType, QMeta?.ObjectType, QMeta?.Id, QMeta?.Approved, QMeta?.Published, QMeta?.Owner, QMeta?.OwnerId, QMeta?.CreatedDate, QMeta?.ModifiedDate, QMeta?.PublishTime, Columns, Rows, GridMode, Cells?.Count
    ];
}

public class QInfo
{
    public string? QId { get; set; }
    public string? QType { get; set; }
}

public class QMeta
{
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? ResourceType { get; set; }
    public string? ObjectType { get; set; }
    public string? Id { get; set; }
    public bool Approved { get; set; }
    public bool Published { get; set; }
    public string? Owner { get; set; }
    public string? OwnerId { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime ModifiedDate { get; set; }
    public DateTime PublishTime { get; set; }
}

public class SheetThumbnail
{
    public object? QStaticContentUrl { get; set; }
}

public class Cell
{
    public string? Name { get; set; }
    public string? Type { get; set; }
}

public class Chart
{
    /// <summary>
    /// Id() dereferences this directly, so a chart must have QInfo before Id() is called.
    /// </summary>
    public QInfo QInfo { get; set; }

    public string Id()
    {
        return QInfo.QId!;
    }

    public string? Title { get; set; }
    public string? Subtitle { get; set; }
    public HyperCube? QHyperCube { get; set; }

    /// <summary>
    /// Gives an empty set when the chart has no hypercube.
    /// </summary>
    public HashSet<string> UsedFields()
    {
        return QHyperCube?.UsedFields() ?? [];
    }
}

public class HyperCube
{
    public List<WithTitle>? QDimensionInfo { get; set; }
    public List<WithTitle>? QMeasureInfo { get; set; }

    /// <summary>
    /// Dimensions and measures feed the same set. Null or empty titles are skipped, and duplicates
    /// are dropped by the default case-sensitive string comparison. For example, dimensions
    /// "Region" and "Year" plus measures "Sum(Sales)" and "Region" give three entries.
    /// </summary>
    public HashSet<string> UsedFields()
    {
        var result = new HashSet<string>();
        if (QDimensionInfo != null)
        {
            foreach (var dim in QDimensionInfo)
            {
                if (!string.IsNullOrEmpty(dim.qFallbackTitle))
                {
                    result.Add(dim.qFallbackTitle);
                }
            }
        }

        if (QMeasureInfo != null)
        {
            foreach (var dim in QMeasureInfo)
            {
                if (!string.IsNullOrEmpty(dim.qFallbackTitle))
                {
                    result.Add(dim.qFallbackTitle);
                }
            }
        }

        return result;
    }
}

public class WithTitle
{
    public string? qFallbackTitle { get; set; }
}
