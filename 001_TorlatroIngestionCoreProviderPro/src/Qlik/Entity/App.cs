/*
 * Holds one app's layout as read from the engine, plus extra metadata fields, and flattens it into
 * a single row through ToRow. AppMetadata groups that app with its sheets and load-model tables,
 * and WebsocketWrapper.GetApp fills it in.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Qlik.Entity;

public class App : IRowable
{
    public string? QTitle { get; set; }
    public string? QFileName { get; set; }
    public DateTime QLastReloadTime { get; set; }
    public bool QHasData { get; set; }
    public Thumbnail? QThumbnail { get; set; }
    public string? QUsage { get; set; }

    // Additional Fields
    public string? Description { get; set; }
    public bool Encrypted { get; set; }
    public string? Id { get; set; }
    public bool Published { get; set; }
    public string? Owner { get; set; }
    public string? OwnerId { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime ModifiedDate { get; set; }
    public string? SpaceId { get; set; }
    public string? ResourceType { get; set; }

    public string Qri => "qri:app:sense://" + Id;

    /// <summary>
    /// The key comes from Qri, so keeping it unique depends entirely on Id.
    /// </summary>
    public string UniqueId => Qri;

    /// <summary>
    /// Id and SpaceId lead the row. The thumbnail becomes its URL, or null when there is no
    /// thumbnail.
    /// </summary>
    public object[] ToRow() => [
        Id, SpaceId, QTitle, QFileName, QLastReloadTime, QHasData, QThumbnail?.QUrl, QUsage, Description, Encrypted, Published, Owner, OwnerId, CreatedDate, ModifiedDate, ResourceType
    ];
}

public class Thumbnail
{
    public string? QUrl { get; set; }
}

public record AppMetadata
{
    public required App App { get; init; }
    /// <summary>
    /// Must be set at init, but it may be set to null.
    /// </summary>
    public required List<Sheet>? Sheets { get; init; }
    public required List<QTable> Tables { get; init; }
}
