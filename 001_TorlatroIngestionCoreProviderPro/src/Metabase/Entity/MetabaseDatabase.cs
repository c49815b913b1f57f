using System;
using System.Collections.Generic;
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Metabase.Entity;

/// <summary>
/// Database row. Tables is held for traversal only and is never part of ToRow.
/// </summary>
public class MetabaseDatabase : IRowable
{
    public string UniqueId { get; init; } = null!;

    public string Name { get; init; } = null!;

    public string? Description { get; init; }

    public string Engine { get; init; } = null!;

    public bool IsSample { get; init; }

    public bool? IsFullSync { get; init; }

    public string? Timezone { get; init; }

    public bool? AutoRunQueries { get; init; }

    public bool UploadsEnabled { get; init; }

    public int? CreatorId { get; init; }

    public DateTime? CreatedAt { get; init; }

    public DateTime? UpdatedAt { get; init; }

    public string? InitialSyncStatus { get; init; }

    public string? MetadataSyncSchedule { get; init; }

    public string? CacheFieldValuesSchedule { get; init; }

    /// <summary>Inferred from connection details JSON. Null when the option isn't set or details JSON is empty.</summary>
    public string? DbmsFlavor { get; init; }

    /// <summary>Inferred from connection details JSON.</summary>
    public string? DbmsVersion { get; init; }

    /// <summary>
    /// Host, Port, DbName and SslEnabled come from the connection details, so they are empty when
    /// those details are absent.
    /// </summary>
    public string? Host { get; init; }

    /// <summary>TCP port parsed from details JSON; null when absent or not a number.</summary>
    public int? Port { get; init; }

    public string? DbName { get; init; }

    /// <summary>
    /// Non-nullable, so absent details are uploaded as false.
    /// </summary>
    public bool SslEnabled { get; init; }

    public string? Caveats { get; init; }

    public string? PointsOfInterest { get; init; }

    public string? Url { get; init; }

    /// <summary>
    /// Metabase build version — stamped on database rows by the source after ingest; null when unknown.
    /// </summary>
    public string? MetabaseVersion { get; set; }

    /// <summary>
    /// Tables belonging to this database.
    /// </summary>
    public List<MetabaseTable> Tables { get; set; } = [];

    /// <summary>
    /// MetabaseVersion is last because it is set after ingest; keep it at the end so earlier
    /// columns don't shift.
    /// </summary>
    public object?[] ToRow() =>
    [
        UniqueId,
        Name,
        Description,
        Engine,
        IsSample,
        IsFullSync,
        Timezone,
        AutoRunQueries,
        UploadsEnabled,
        CreatorId,
        CreatedAt,
        UpdatedAt,
        InitialSyncStatus,
        MetadataSyncSchedule,
        CacheFieldValuesSchedule,
        DbmsFlavor,
        DbmsVersion,
        Host,
        Port,
        DbName,
        SslEnabled,
        Caveats,
        PointsOfInterest,
        Url,
        MetabaseVersion,
    ];

}
