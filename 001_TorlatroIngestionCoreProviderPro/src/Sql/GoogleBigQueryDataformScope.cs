namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

// Result & scope records for BigQuery Dataform observation.
/// <summary>What interpretation may TRUST, decided BEFORE it sees a single workflow.</summary>
/// <param name="Projects">Projects whose EVERY location was verified enumerable.</param>
/// <param name="ScannedDatasets">Full `project.dataset` pairs for datasets whose whole
/// table set was enumerated.</param>
public sealed record GoogleBigQueryDataformScope(
    IReadOnlySet<string> Projects,
    IReadOnlySet<string> ScannedDatasets);
