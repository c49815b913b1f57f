/*
 * Declares worker lookups: all workers, by id, by data source Guid, and data source counts paired
 * with each worker id.
 */
using Torlatro.Ingestion.Core.Model.Meta;

namespace Torlatro.Ingestion.Core.Repositories.Interfaces;

public interface IWorkerRepository
{
    Task<IReadOnlyCollection<Worker>> GetAll();
    Task<Worker?> GetById(int workerId);
    Task<Worker?> GetByDataSourceUuid(Guid dataSourceGuid);
    Task<IReadOnlyCollection<(int DataSourceCount, int WorkerId)>> GetDataSourceCountPerWorker();
}
