/*
 * Holds one dataset's fields, but ToRow emits only seven of them: the two ids, Uri, Name, Extra
 * and the two timestamps.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Airflow.Entity;

/// <summary>Physical / logical data asset that an Airflow DAG reads from or writes to (Inlets / Outlets).</summary>
public sealed class AirflowDataset : IRowable
{
    public string? UniqueId { get; init; }
    public string? ParentKey { get; init; }

    public string? Uri { get; init; }
    public string? Name { get; init; }
    public string? Extra { get; init; }
    public string? Fingerprint { get; init; }
    public string? UriHash { get; init; }
    public string? Description { get; init; }
    public string? Owners { get; init; }
    public string? Group { get; init; }
    public bool? IsOrphaned { get; init; }
    public string? CreatedAt { get; init; }
    public string? UpdatedAt { get; init; }

    /// <summary>
    /// Fingerprint, UriHash, Description, Owners, Group and IsOrphaned are not written to the row;
    /// adding any of them here changes the column count and order.
    /// </summary>
    public object?[] ToRow() =>
        [UniqueId, ParentKey, Uri, Name, Extra, CreatedAt, UpdatedAt];
}
