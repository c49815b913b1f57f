using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;

/// <summary>
/// Row shape for a master dimension. UniqueId is AppId and DimensionId joined by a hyphen; the name
/// is the title, else the first field definition.
/// </summary>
public class QlikMasterDimension : IRowable
{
    public string? AppId { get; set; }
    public string? DimensionId { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? Grouping { get; set; }
    public List<string> FieldDefs { get; set; } = [];
    public List<string> FieldLabels { get; set; } = [];
    public List<string> Tags { get; set; } = [];

    public string? Name => string.IsNullOrWhiteSpace(Title) ? FieldDefs.FirstOrDefault() : Title;

    public string UniqueId => AppId + "-" + DimensionId;

    public object?[] ToRow() =>
    [
        UniqueId, AppId, QlikNames.NameOr(Name, UniqueId), Grouping, string.Join(",", FieldDefs),
        string.Join(",", FieldLabels), Description, string.Join(",", Tags)
    ];
}
