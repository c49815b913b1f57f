using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;

/// <summary>
/// Row shape for a sheet. UniqueId is AppId and SheetId joined by a hyphen. A sheet listed from the
/// repository has no show condition read, so its row leaves the show-condition columns empty.
/// </summary>
public class QlikSheet : IRowable
{
    public string? AppId { get; set; }
    public string? SheetId { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? OwnerId { get; set; }
    public bool Published { get; set; }
    public bool Approved { get; set; }
    public int? Rank { get; set; }
    public int Rows { get; set; }
    public int Columns { get; set; }
    public int VisualizationCount { get; set; }
    public string? ShowCondition { get; set; }
    public bool ShowConditionRead { get; private set; } = true;
    public List<QlikChart> Charts { get; set; } = [];

    public string UniqueId => AppId + "-" + SheetId;

    public QlikSheet ShowConditionNotRead()
    {
        ShowConditionRead = false;
        ShowCondition = null;
        return this;
    }

    public object?[] ToRow() =>
    [
        UniqueId,
        AppId,
        QlikNames.NameOr(Title, UniqueId),
        Description,
        OwnerId,
        QlikRowValues.YesNo(Published),
        QlikRowValues.YesNo(Approved),
        Rank,
        Rows,
        Columns,
        VisualizationCount,
        ShowConditionRead ? QlikRowValues.YesNo(ShowCondition != null) : null,
        ShowCondition,
    ];
}
