/*
 * Identifies an ingestion run by its data source, its state id and an optional correlation id.
 */
namespace Torlatro.Ingestion.Core.Repositories.Interfaces;

public sealed record StaleIngestionRun(
    int IngestionId,
    Guid DataSourceGuid,
    int IngestionStateId,
    Guid? CorrelationId = null);
