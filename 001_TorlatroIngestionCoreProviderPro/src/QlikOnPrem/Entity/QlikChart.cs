using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;

/// <summary>
/// Row shape for a chart. UniqueId is AppId and ChartId joined by a hyphen; SheetUniqueId is the
/// owning sheet's UniqueId. ResolvedType falls back to ChartType.
/// </summary>
public class QlikChart : IRowable
{
    public string? AppId { get; set; }
    public string? SheetId { get; set; }
    public string? ChartId { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? ChartType { get; set; }
    public string? ResolvedType { get; set; }
    /// <summary>The hypercube dimensions as JSON.</summary>
    public string? Dimensions { get; set; }
    /// <summary>The hypercube measures as JSON.</summary>
    public string? Measures { get; set; }
    public List<string> DimensionFieldNames { get; set; } = [];
    public List<string> DimensionLibraryIds { get; set; } = [];
    public List<string> MeasureExpressions { get; set; } = [];
    public List<string> MeasureLibraryIds { get; set; } = [];

    public string UniqueId => AppId + "-" + ChartId;

    public string SheetUniqueId => AppId + "-" + SheetId;

    public object?[] ToRow() =>
    [
        UniqueId,
        AppId,
        SheetUniqueId,
        QlikNames.NameOr(Title, UniqueId),
        Description,
        ChartType,
        ResolvedType ?? ChartType,
        Dimensions,
        Measures,
    ];
}
