using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;

/// <summary>
/// Row shape for a stream. The row puts the name in slot two and falls back to Id when Name is
/// missing; the unpublished-apps bucket carries DateTime.MinValue dates, not real timestamps.
/// </summary>
public class QlikStream : IRowable
{
    /// <summary>
    /// Fixed id of the synthetic <see cref="UnpublishedApps"/> bucket. Public so handlers
    /// can reference it as the "not in any stream" fallback without forking the value.
    /// </summary>
    public const string UnpublishedAppsId = "core_qlik_sense_enterprise:unpublished_apps";

    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? OwnerId { get; set; }
    public string? OwnerName { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime ModifiedDate { get; set; }

    /// <summary>
    /// Ingestion-level uniqueId, taken from <see cref="Id"/>. The throw guards a
    /// programming bug where <see cref="Id"/> was forgotten.
    /// </summary>
    public string UniqueId => Id ?? throw new InvalidOperationException(
        "QlikStream.Id must be set.");

    /// <summary>
    /// Builds the fallback bucket for apps that aren't in any stream. Kept in the
    /// entity (not in a parser) so handlers can reach for it without pulling in
    /// per-app dependencies.
    /// </summary>
    public static QlikStream UnpublishedApps() => new()
    {
        Id = UnpublishedAppsId,
        Name = "Unpublished apps",
        CreatedDate = DateTime.MinValue,
        ModifiedDate = DateTime.MinValue,
    };

    /// <summary>
    /// Column order here is the row contract, so reordering or inserting values shifts every later
    /// column.
    /// </summary>
    public object?[] ToRow() => [Id, QlikNames.NameOr(Name, Id), OwnerId, OwnerName, CreatedDate, ModifiedDate];
}
