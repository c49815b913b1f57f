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

    public string Name { get; set; } = null!;

    public string? Description { get; set; }

    public string Engine { get; set; } = null!;

    public bool IsSample { get; set; }

    public bool? IsFullSync { get; set; }

    public string? Timezone { get; set; }

    public bool? AutoRunQueries { get; set; }

    public bool UploadsEnabled { get; set; }

    public int? CreatorId { get; set; }

    public DateTime? CreatedAt { get; set; }

    public DateTime? UpdatedAt { get; set; }

    public string? InitialSyncStatus { get; set; }

    public string? MetadataSyncSchedule { get; set; }

    public string? CacheFieldValuesSchedule { get; set; }

    /// <summary>Inferred from connection details JSON. Null when the option isn't set or details JSON is empty.</summary>
    public string? DbmsFlavor { get; set; }

    /// <summary>Inferred from connection details JSON.</summary>
    public string? DbmsVersion { get; set; }

    /// <summary>
    /// Host, Port, DbName and SslEnabled come from the connection details, so they are empty when
    /// those details are absent.
    /// </summary>
    public string? Host { get; set; }

    /// <summary>TCP port parsed from details JSON; null when absent or not a number.</summary>
    public int? Port { get; set; }

    public string? DbName { get; set; }

    /// <summary>
    /// Non-nullable, so absent details are uploaded as false.
    /// </summary>
    public bool SslEnabled { get; set; }

    public string? Caveats { get; set; }

    public string? PointsOfInterest { get; set; }

    public string? Url { get; set; }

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
