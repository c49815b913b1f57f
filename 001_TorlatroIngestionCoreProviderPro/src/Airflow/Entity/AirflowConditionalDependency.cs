/*
 * Holds one edge between two task keys plus its condition details; ToRow emits only the two keys
 * and drops the rest.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Airflow.Entity;

/// <summary>
/// Conditional dependency edge between <see cref="AirflowTask"/>s.
/// </summary>
public sealed class AirflowConditionalDependency : IRowable
{
    /// <summary>
    /// Joins both keys, so "a" to "b" gives "a→b"; repeated edges between the same pair share one
    /// id.
    /// </summary>
    public string UniqueId => $"{FromObjectKey}→{ToObjectKey}";

    public string FromObjectKey { get; init; }
    public string ToObjectKey { get; init; }

    public string? EdgeKind { get; init; }
    public bool IsConditional { get; init; }
    public string? ConditionExpression { get; init; }
    public string? BranchLabel { get; init; }
    public bool IsDynamic { get; init; }

    public int? SourceLine { get; init; }

    public object[] ToRow() => [FromObjectKey, ToObjectKey];
}
