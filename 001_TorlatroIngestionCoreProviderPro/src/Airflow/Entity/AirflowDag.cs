/*
 * Describes one DAG's metadata and owns its task list; ToRow flattens the fifteen scalar
 * properties into a row in declaration order and leaves the tasks out.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Airflow.Entity;

public sealed class AirflowDag : IRowable
{
    public string? UniqueId { get; init; }
    public string? ParentKey { get; init; }

    public string? DagId { get; init; }
    public string? Name { get; init; }
    public string? Description { get; init; }
    public string? FileLocation { get; init; }
    public string? Owners { get; init; }
    public string? Tags { get; init; }
    public string? ScheduleInterval { get; init; }
    public bool? IsPaused { get; init; }
    public bool? IsActive { get; init; }
    public bool? IsSubdag { get; init; }
    public int? MaxActiveRuns { get; init; }
    public string? NextDagrun { get; init; }
    public string? LastParsedTime { get; init; }

    /// <summary>
    /// Unlike the init-only fields, Tasks is settable and starts empty, so callers can fill or
    /// replace it after construction without null checks.
    /// </summary>
    public List<AirflowTask> Tasks { get; set; } = [];

    public object?[] ToRow() =>
    [
        UniqueId, ParentKey, DagId, Name, Description, FileLocation,
        Owners, Tags, ScheduleInterval, IsPaused, IsActive, IsSubdag,
        MaxActiveRuns, NextDagrun, LastParsedTime
    ];
}
