using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Airflow.Entity;

/// <summary>
/// Edge between two entity keys: a task dependency or a data lineage edge.
/// </summary>
public sealed class AirflowDependency : IRowable
{
    public string UniqueId => $"{FromObjectKey}→{ToObjectKey}";

    public string FromObjectKey { get; init; }
    public string ToObjectKey { get; init; }

    public object[] ToRow() => [FromObjectKey, ToObjectKey];
}
