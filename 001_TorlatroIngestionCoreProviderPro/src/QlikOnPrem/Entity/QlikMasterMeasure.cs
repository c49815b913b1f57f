using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;

/// <summary>
/// Row shape for a master measure. UniqueId is AppId and MeasureId joined by a hyphen; the name is
/// the title, else the label.
/// </summary>
public class QlikMasterMeasure : IRowable
{
    public string? AppId { get; set; }
    public string? MeasureId { get; set; }
    public string? Title { get; set; }
    public string? Label { get; set; }
    public string? Expression { get; set; }
    public string? Description { get; set; }
    public List<string> Tags { get; set; } = [];

    public string? Name => string.IsNullOrWhiteSpace(Title) ? Label : Title;

    public string UniqueId => AppId + "-" + MeasureId;

    public object?[] ToRow() => [UniqueId, AppId, QlikNames.NameOr(Name, UniqueId), Label, Expression, Description, string.Join(",", Tags)];
}
