/*
 * Holds one Airflow instance's id, name, host and version; ToRow returns them as an array in that
 * order, nulls kept in place.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Airflow.Entity;

public sealed class AirflowInstance : IRowable
{
    public string? UniqueId { get; init; }
    public string? Name { get; init; }
    public string? Hostname { get; init; }
    public string? AirflowVersion { get; init; }

    public object?[] ToRow() => [UniqueId, Name, Hostname, AirflowVersion];
}
