namespace Torlatro.Ingestion.Core.Provider.Providers.Airflow.Parsing;

/// <summary>
/// Internal edge representation with operator lifecycle context.
/// </summary>
internal sealed record LineageEdgeInternal(
    string FromKey,
    string ToKey,
    string EdgeType,
    bool IsConditional = false,
    string? ConditionalCondition = null,
    string? ConditionalBranch = null,
    bool IsDynamic = false,
    int? SourceLine = null
);
