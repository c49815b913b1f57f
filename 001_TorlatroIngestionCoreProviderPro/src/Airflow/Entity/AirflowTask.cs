/*
 * Holds one task's settings under a parent key, along with the ids of its downstream and upstream
 * tasks. ToRow returns the properties as an array in declaration order, turning each id list into
 * a single string.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Airflow.Entity;

public sealed class AirflowTask : IRowable
{
    public string? UniqueId { get; init; }
    public string? ParentKey { get; init; }

    public string? TaskId { get; init; }
    public string? Name { get; init; }
    public string? OperatorName { get; init; }
    public string? OperatorClass { get; init; }
    public string? Pool { get; init; }
    public int? PoolSlots { get; init; }
    public string? Queue { get; init; }
    public int? PriorityWeight { get; init; }
    public int? Retries { get; init; }
    public string? TriggerRule { get; init; }
    public bool? DependsOnPast { get; init; }
    public string? Owner { get; init; }
    public List<string> DownstreamTaskIds { get; init; } = [];
    public List<string> UpstreamTaskIds { get; init; } = [];

    /// <summary>
    /// Each id list becomes one string joined with ", ": ["extract", "load"] gives "extract, load",
    /// and an empty list gives "" (never null, because both lists start empty).
    /// </summary>
    public object?[] ToRow() =>
    [
        UniqueId, ParentKey, TaskId, Name, OperatorName, OperatorClass, Pool, PoolSlots, Queue,
        PriorityWeight, Retries, TriggerRule, DependsOnPast, Owner,
        string.Join(", ", DownstreamTaskIds), string.Join(", ", UpstreamTaskIds)
    ];
}
