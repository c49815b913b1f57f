namespace Torlatro.Ingestion.Core.Provider.Providers.Airflow.Parsing;

/// <summary>
/// Internal edge representation with operator lifecycle context.
/// </summary>
internal sealed record LineageEdgeInternal(
    string FromKey,
    string ToKey,
    string EdgeKind,
    bool IsConditional = false,
    string? ConditionExpression = null,
    string? BranchLabel = null,
    bool IsDynamic = false,
    int? SourceLine = null
);
