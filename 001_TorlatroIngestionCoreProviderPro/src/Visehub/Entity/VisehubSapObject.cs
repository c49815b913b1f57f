using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Visehub.Entity;

/// <summary>
/// One row of the report-level <c>torlatro_visehub_sap_object</c> table, built from a Visehub SAP object row.
/// </summary>
public sealed class VisehubSapObject : IRowable
{
    /// <summary>
    /// Stable per-object key. <see cref="UniqueId"/> aliases this for the importer's upsert key.
    /// </summary>
    public string ObjectKey { get; init; } = string.Empty;

    /// <summary>
    /// Parent reference; every SAP object sits under its SAP site.
    /// </summary>
    public string ParentObjectKey { get; init; } = string.Empty;

    /// <summary>
    /// Display name of the object.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Visehub sap_object id.</summary>
    public long SapObjectId { get; init; }
    /// <summary>
    /// Referenced in ToRow right after SapObjectId, so its position there fixes its column; adding
    /// or moving a property means changing ToRow in the same place.
    /// </summary>
    public string ObjectName { get; init; } = string.Empty;

    /// <summary>
    /// SAP document anchor below the object (query, section, formula, chart, …).
    /// </summary>
    public string SubObjectName { get; init; } = string.Empty;

    /// <summary>
    /// Visehub's rendered Reports label.
    /// </summary>
    public string ReportsLabel { get; init; } = string.Empty;

    /// <summary>
    /// Empty string rather than null when unset, like the other string columns here.
    /// </summary>
    public string Worksheet { get; init; } = string.Empty;

    /// <summary>Element count behind this object.</summary>
    public long FieldCount { get; init; }

    // ----- measurement scores -----
    public object? HealthScore { get; init; }
    /// <summary>
    /// Kept as text, unlike the scores beside it, which are boxed objects so a missing value stays
    /// null instead of becoming zero.
    /// </summary>
    public string LastCheck { get; init; } = string.Empty;

    /// <summary>Total rows the run processed.</summary>
    public object? Records { get; init; }
    /// <summary>
    /// Records, ValidRecords and InvalidRecords are separate inputs; nothing here checks that the
    /// last two add up to the first.
    /// </summary>
    public object? ValidRecords { get; init; }
    public object? InvalidRecords { get; init; }
    public object? ValidCellsPercent { get; init; }
    public string ValidCellsDate { get; init; } = string.Empty;
    /// <summary>
    /// Together with the two weekly percentages below, this forms a this-week versus last-week
    /// comparison.
    /// </summary>
    public string ThisWeekStart { get; init; } = string.Empty;
    public object? ValidPercentThisWeek { get; init; }
    public object? ValidPercentLastWeek { get; init; }
    public object? CompletenessScore { get; init; }
    public object? ValidityScore { get; init; }
    public object? ConformityScore { get; init; }
    public object? ConsistencyScore { get; init; }
    public object? UniquenessScore { get; init; }
    /// <summary>
    /// Chart columns carry pre-rendered text and are copied into the row unchanged.
    /// </summary>
    public string DimensionScoresChart { get; init; } = string.Empty;
    public string InvalidRowsTrendChart { get; init; } = string.Empty;
    public string FailingRules { get; init; } = string.Empty;
    /// <summary>
    /// Nullable, so an object that has no validation yields an empty cell rather than 0.
    /// </summary>
    public long? ValidationId { get; init; }

    /// <summary>Per-object Visehub URL.</summary>
    public string ReportUrl { get; init; } = string.Empty;

    /// <summary>
    /// The ValidationRun* group describes a single run; the run statistics further down cover all
    /// runs.
    /// </summary>
    public long? ValidatedSourceId { get; init; }
    public long? ValidationRunId { get; init; }
    public string ValidationRunTaskId { get; init; } = string.Empty;
    public string ValidationRunOutcome { get; init; } = string.Empty;
    public string ValidationRunStartedAt { get; init; } = string.Empty;
    public string ValidationRunFinishedAt { get; init; } = string.Empty;
    public object? ValidationRunDurationMs { get; init; }

    // ----- run statistics -----
    public object? RunsTotal { get; init; }
    /// <summary>
    /// The only run statistic typed as a number; the others are boxed objects.
    /// </summary>
    public double? RunsSuccessPercent { get; init; }
    public object? RunsAvgDurationMs { get; init; }
    public string LastRunAt { get; init; } = string.Empty;
    public string LastRunOutcome { get; init; } = string.Empty;

    /// <summary>
    /// Last entry in ToRow; the column order of the row is the order of the ToRow list, not the
    /// order in which properties are declared.
    /// </summary>
    public string WebUrl { get; init; } = string.Empty;

    /// <summary>Alias for <see cref="ObjectKey"/>; satisfies <see cref="IRowable"/> for the importer.</summary>
    public string UniqueId => ObjectKey;

    /// <summary>Cell values in column order.</summary>
    public object[] ToRow() =>
    [
        ObjectKey,
        ParentObjectKey,
        Name,
        SapObjectId,
        ObjectName,
        SubObjectName,
        ReportsLabel,
        Worksheet,
        FieldCount,
        HealthScore,
        LastCheck,
        Records,
        ValidRecords,
        InvalidRecords,
        ValidCellsPercent,
        ValidCellsDate,
        ThisWeekStart,
        ValidPercentThisWeek,
        ValidPercentLastWeek,
        CompletenessScore,
        ValidityScore,
        ConformityScore,
        ConsistencyScore,
        UniquenessScore,
        DimensionScoresChart,
        InvalidRowsTrendChart,
        FailingRules,
        ValidationId,
        ReportUrl,
        ValidatedSourceId,
        ValidationRunId,
        ValidationRunTaskId,
        ValidationRunOutcome,
        ValidationRunStartedAt,
        ValidationRunFinishedAt,
        ValidationRunDurationMs,
        RunsTotal,
        RunsSuccessPercent,
        RunsAvgDurationMs,
        LastRunAt,
        LastRunOutcome,
        WebUrl,
    ];
}
