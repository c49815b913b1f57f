/*
 * Turns one dataset record into a 23-cell positional row, listing the init-only properties in
 * declaration order from UniqueId to WebUrl.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Soda.Entity;

public sealed class SodaDataset : IRowable
{
    public string? UniqueId { get; init; }
    public string? ParentKey { get; init; }
    public string? Name { get; init; }
    public object? QualifiedName { get; init; }
    public object? DataQualityStatus { get; init; }
    /// <summary>
    /// CheckCount is object-typed and may be null, while the failed, warned and passed counts below
    /// are longs that default to 0, so the row mixes nullable and always-present counts.
    /// </summary>
    public object? CheckCount { get; init; }
    public long FailedCheckCount { get; init; }
    public long WarnedCheckCount { get; init; }
    public long PassedCheckCount { get; init; }
    public object? PassingChecksPercentage { get; init; }
    public object? ContractId { get; init; }
    public object? ContractDefinition { get; init; }
    public object? DatasetQualifiedName { get; init; }
    public string? PhysicalTable { get; init; }
    public object? SodaId { get; init; }
    public object? SodaVersion { get; init; }
    /// <summary>
    /// IncidentCount is object-typed here, unlike the long IncidentCount on SodaCheck, so its cell
    /// can be null.
    /// </summary>
    public object? IncidentCount { get; init; }
    public string? Owners { get; init; }
    public string? Tags { get; init; }
    public object? LastUpdated { get; init; }
    public string? LastCheckRunAt { get; init; }
    public string? StatusPie { get; init; }
    public object? WebUrl { get; init; }

    public object?[] ToRow() =>
    [
        UniqueId, ParentKey, Name, QualifiedName, DataQualityStatus, CheckCount, FailedCheckCount, WarnedCheckCount, PassedCheckCount,
        PassingChecksPercentage, ContractId, ContractDefinition, DatasetQualifiedName, PhysicalTable, SodaId, SodaVersion,
        IncidentCount, Owners, Tags, LastUpdated, LastCheckRunAt, StatusPie, WebUrl,
    ];
}
