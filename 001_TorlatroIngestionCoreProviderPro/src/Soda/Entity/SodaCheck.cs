/*
 * Holds one Soda check as a flat record and turns it into a positional row through IRowable. Every
 * property is init-only, so a check is filled once by an object initializer and does not change
 * afterwards. ToRow then emits the 23 properties in declaration order, so index 0 is UniqueId and
 * index 22 is WebUrl.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Soda.Entity;

public sealed class SodaCheck : IRowable
{
    public string? UniqueId { get; init; }
    public string? ParentKey { get; init; }
    public string? Name { get; init; }
    public object? Definition { get; init; }
    public object? CheckType { get; init; }
    public string? ColumnName { get; init; }
    public object? Outcome { get; init; }
    public object? CheckValue { get; init; }
    public object? FailingRowCount { get; init; }
    public string? DatasourceName { get; init; }
    public object? Source { get; init; }
    public object? LastCheckRunAt { get; init; }
    public object? RowsTested { get; init; }
    public object? FailedRowsPercent { get; init; }
    public object? Measure { get; init; }
    public object? FreshnessTimestamp { get; init; }
    public string? ReferenceDataset { get; init; }
    public string? ReferenceColumn { get; init; }
    /// <summary>
    /// IncidentCount is the only value-typed property here, so a check built without it yields 0 in
    /// its cell, never null.
    /// </summary>
    public long IncidentCount { get; init; }
    public object? CheckId { get; init; }
    public string? Diagnostics { get; init; }
    public string? History { get; init; }
    public object? WebUrl { get; init; }

    public object?[] ToRow() =>
    [
        UniqueId, ParentKey, Name, Definition, CheckType, ColumnName, Outcome, CheckValue, FailingRowCount, DatasourceName,
        Source, LastCheckRunAt, RowsTested, FailedRowsPercent, Measure, FreshnessTimestamp, ReferenceDataset,
        ReferenceColumn, IncidentCount, CheckId, Diagnostics, History, WebUrl,
    ];
}
