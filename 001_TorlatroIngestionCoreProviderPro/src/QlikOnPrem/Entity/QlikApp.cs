/*
 * Holds one Qlik app as read from the repository and turns it into a flat row through ToRow. ToRow
 * lists the values in a fixed order. It fills in a parent stream id, falls back from the name to
 * the id, turns flags into yes/no values, and writes null for an empty tag or custom-property
 * list.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;

/// <summary>Qlik app (= Torlatro.Application).</summary>
public class QlikApp : IRowable
{
    public string? Id { get; set; }

    /// <summary>Stable id for the diagram API identifier - <see cref="Id"/>, which must be set.</summary>
    public string UniqueId => Id
        ?? throw new InvalidOperationException($"{nameof(QlikApp)}.{nameof(Id)} must be set.");

    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? StreamId { get; set; }
    public string? StreamName { get; set; }
    public string? OwnerId { get; set; }
    public string? OwnerName { get; set; }
    public bool Published { get; set; }
    public DateTime PublishTime { get; set; }
    public long FileSize { get; set; }
    public DateTime LastReloadTime { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime ModifiedDate { get; set; }
    public string? SavedInProductVersion { get; set; }
    public bool? HasSectionAccess { get; set; }
    public string? Thumbnail { get; set; }
    public string? FileName { get; set; }
    public bool HasScript { get; set; }
    public int? LoadScriptLineCount { get; set; }
    public int? LoadScriptSectionCount { get; set; }
    public int? LineageCount { get; set; }
    public List<string> Tags { get; set; } = [];
    public List<string> CustomProperties { get; set; } = [];

    /// <summary>
    /// A null or empty StreamId falls back to the fixed unpublished-apps id, so every row has a
    /// parent; for example, StreamId "" yields "core_qlik_sense_enterprise:unpublished_apps".
    /// </summary>
    public string ParentStreamId => StreamId is { Length: > 0 }
        ? StreamId
        : "core_qlik_sense_enterprise:unpublished_apps";

    /// <summary>
    /// The values are positional, so inserting or reordering one shifts every later column. An
    /// unknown HasSectionAccess stays null rather than becoming "no". Tags ["a","b"] become "a,b",
    /// and custom properties are joined with "; ".
    /// </summary>
    public object?[] ToRow() =>
    [
        Id,
        ParentStreamId,
        QlikNames.NameOr(Name, Id),
        Description,
        FileName,
        OwnerId,
        OwnerName,
        QlikRowValues.YesNo(Published),
        PublishTime,
        StreamName,
        FileSize,
        LastReloadTime,
        CreatedDate,
        ModifiedDate,
        SavedInProductVersion,
        QlikRowValues.YesNo(HasScript),
        HasSectionAccess.HasValue ? QlikRowValues.YesNo(HasSectionAccess.Value) : null,
        LoadScriptLineCount,
        LoadScriptSectionCount,
        LineageCount,
        Thumbnail,
        Tags.Count == 0 ? null : string.Join(",", Tags),
        CustomProperties.Count == 0 ? null : string.Join("; ", CustomProperties),
    ];
}
