/*
 * Holds one pool's settings under a parent key; ToRow returns the seven properties as an array in
 * declaration order, so each value keeps its column even when null.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Airflow.Entity;

public sealed class AirflowPool : IRowable
{
    public string? UniqueId { get; init; }
    public string? ParentKey { get; init; }

    public string? PoolName { get; init; }
    public string? Name { get; init; }
    public int? Slots { get; init; }
    public int? OccupiedSlots { get; init; }
    public bool? IncludeDeferred { get; init; }

    public object?[] ToRow() => [UniqueId, ParentKey, PoolName, Name, Slots, OccupiedSlots, IncludeDeferred];
}
