/*
 * Stores, reads and prunes per-run ingestion statistics over any DbContext type. Add saves one row
 * immediately. GetRecentByDataSource reads the newest rows for one data source through the
 * tenant-aware Query. DeleteOlderThan prunes every data source in one raw SQL statement with no
 * tenant filter.
 */
using Torlatro.Ingestion.Core.Model.Meta;
using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Torlatro.Ingestion.Shared.Common;
using Microsoft.EntityFrameworkCore;

namespace Torlatro.Ingestion.Core.Repositories;

public sealed class IngestionStatisticsRepository<TContext> : RepositoryBase<IngestionStatistics, TContext>, IIngestionStatisticsRepository
    where TContext : DbContext
{
    public IngestionStatisticsRepository(TContext db, ITenantContext tenant) : base(db, tenant)
    {
    }

    public async Task Add(IngestionStatistics statistics)
    {
        DbSet.Add(statistics);
        await Db.SaveChangesAsync();
    }

    public async Task<IReadOnlyList<IngestionStatistics>> GetRecentByDataSource(int dataSourceId, int take)
    {
        // Query limits rows to the current tenant only if IngestionStatistics implements
        // ITenantOwned; a take of 0 yields an empty list.
        return await Query()
            .Where(statistics => statistics.IngestionRun.DataSourceId == dataSourceId)
            .OrderByDescending(statistics => statistics.IngestionId)
            .Take(take)
            .ToListAsync();
    }

    public async Task<int> DeleteOlderThan(DateTime cutoffUtc, int keepPerDataSource)
    {
        // Ranks each data source's rows by ingestion id, newest as 1, and deletes a row only when
        // it is past the newest keepPerDataSource and created before cutoffUtc. With a keep count
        // of 3 and five rows, ranks 4 and 5 go only if older than the cutoff. Interpolated values
        // are sent as parameters, and the affected row count is returned.
        return await Db.Database.ExecuteSqlAsync($"""
            WITH ranked AS (
                SELECT s.[Ingestion_Statistics_Id],
                       s.[Created],
                       ROW_NUMBER() OVER (
                           PARTITION BY i.[Data_Source_Id]
                           ORDER BY s.[Ingestion_Id] DESC
                       ) AS rn
                FROM [di].[Ingestion_Statistics] s
                JOIN [di].[Ingestion] i ON i.[Ingestion_Id] = s.[Ingestion_Id]
            )
            DELETE FROM [di].[Ingestion_Statistics]
            WHERE [Ingestion_Statistics_Id] IN (
                SELECT [Ingestion_Statistics_Id]
                FROM ranked
                WHERE rn > {keepPerDataSource} AND [Created] < {cutoffUtc}
            )
            """);
    }
}
