/*
 * Declares adding ingestion statistics, deleting entries older than a UTC cutoff with a
 * per-data-source keep count and returning an int, and reading the most recent entries.
 */
using Torlatro.Ingestion.Core.Model.Meta;

namespace Torlatro.Ingestion.Core.Repositories.Interfaces;

public interface IIngestionStatisticsRepository
{
    Task Add(IngestionStatistics statistics);

    Task<int> DeleteOlderThan(DateTime cutoffUtc, int keepPerDataSource);

    Task<IReadOnlyList<IngestionStatistics>> GetRecentByDataSource(int dataSourceId, int take);
}
