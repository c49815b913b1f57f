/*
 * Reads workers through the base repository's Query in four ways: by id, by the Uuid of an
 * attached data source, all at once, or as a data source count per worker. Only GetById goes
 * through ThrowIfNotFound; the other methods return null or an empty list when nothing matches.
 */
using Torlatro.Ingestion.Core.Model.Meta;
using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Torlatro.Ingestion.Shared.Common;
using Microsoft.EntityFrameworkCore;

namespace Torlatro.Ingestion.Core.Repositories;

public sealed class WorkerRepository<TContext>(
    TContext db,
    ITenantContext tenant
) : RepositoryBase<Torlatro.Ingestion.Core.Model.Meta.Worker, TContext>(db, tenant), IWorkerRepository
    where TContext : DbContext
{
    public async Task<Torlatro.Ingestion.Core.Model.Meta.Worker> GetById(int workerId)
    {
        var entity = await Query()
            .Where(x => x.WorkerId == workerId)
            .FirstOrDefaultAsync();
        ThrowIfNotFound(workerId, entity);
        return entity;
    }

    /// <summary>
    /// Returns null when no worker owns a data source with this Uuid. If several workers do, one of
    /// them is returned with no defined order.
    /// </summary>
    public async Task<Torlatro.Ingestion.Core.Model.Meta.Worker> GetByDataSourceUuid(Guid dataSourceGuid)
        => await Query()
            .Where(x => x.DataSources.Any(d => d.Uuid == dataSourceGuid))
            .FirstOrDefaultAsync();

    public async Task<IReadOnlyCollection<Torlatro.Ingestion.Core.Model.Meta.Worker>> GetAll()
        => await Query().ToListAsync();

    public async Task<IReadOnlyCollection<(int DataSourceCount, int WorkerId)>> GetDataSourceCountPerWorker()
    {
        // Projects each worker to only its id and its data source count inside the query. The
        // tuple puts the count first, so worker 7 with 3 sources becomes (3, 7).
        var result = await Query()
            .Select(x => new {x.WorkerId, Count = x.DataSources.Count})
            .ToListAsync();

        return result.Select(x => (x.Count, x.WorkerId)).ToList();
    }
}
