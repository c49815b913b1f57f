namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

public enum GoogleBigQueryDataformRepositoryOutcome
{
    Models,
    StudioAsset,
    NeverCompiled,
    OnlyWorkspaceCompilations,
    // A repository whose compilations failed. Distinct from NeverCompiled.
    OnlyFailedCompilations,
    NoRelationActions
}
