using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;

/// <summary>Row shape for a bookmark. UniqueId is AppId and BookmarkId joined by a hyphen.</summary>
public class QlikBookmark : IRowable
{
    public string? AppId { get; set; }
    public string? BookmarkId { get; set; }
    public string? SheetId { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public bool Published { get; set; }
    public bool Approved { get; set; }

    public string UniqueId => AppId + "-" + BookmarkId;

    public object?[] ToRow() =>
    [
        UniqueId, AppId, QlikNames.NameOr(Title, UniqueId), Description, SheetId,
        QlikRowValues.YesNo(Published), QlikRowValues.YesNo(Approved)
    ];
}
