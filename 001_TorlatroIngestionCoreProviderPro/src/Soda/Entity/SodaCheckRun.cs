/*
 * Flattens one run of a check into a 13-cell positional row, in the same order as the properties
 * are declared.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Soda.Entity;

/// <summary>One historical result of one check.</summary>
public sealed class SodaCheckRun : IRowable
{
    public string? UniqueId { get; init; }
    public string? ParentKey { get; init; }
    public string? Name { get; init; }
    public object? Outcome { get; init; }
    public object? CheckValue { get; init; }
    public object? Measure { get; init; }
    public object? FailingRowCount { get; init; }
    public object? RowsTested { get; init; }
    public object? FailedRowsPercent { get; init; }
    public object? DataTimestamp { get; init; }
    public object? ScanTime { get; init; }
    public object? ScanId { get; init; }
    public string? Diagnostics { get; init; }

    /// <summary>
    /// Every property is a reference type, so any cell can be null; a new property must also be
    /// placed in this array or it never reaches the row.
    /// </summary>
    public object?[] ToRow() =>
    [
        UniqueId, ParentKey, Name, Outcome, CheckValue, Measure, FailingRowCount, RowsTested, FailedRowsPercent,
        DataTimestamp, ScanTime, ScanId, Diagnostics,
    ];
}
