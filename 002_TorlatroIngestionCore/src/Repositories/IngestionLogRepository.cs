using Torlatro.Ingestion.Core.Model.Meta;
using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Shared.Enums;
using Microsoft.EntityFrameworkCore;

namespace Torlatro.Ingestion.Core.Repositories;

public sealed class IngestionLogRepository<TContext> : RepositoryBase<IngestionLog, TContext>, IIngestionLogRepository
    where TContext : DbContext
{
    public IngestionLogRepository(TContext db, ITenantContext tenant) : base(db, tenant)
    {
    }

    public async Task<IReadOnlyCollection<IngestionLog>> GetAll(int ingestionRunId)
    {
        return await QueryAllTenants()
            .Where(x => x.IngestionId == ingestionRunId)
            .OrderBy(x => x.IngestionLogId)
            .ToListAsync();
    }

    public async Task<IReadOnlyCollection<IngestionLog>> GetAll(int ingestionRunId, int tenantId)
    {
        return await QueryAllTenants()
            .Where(x => x.IngestionId == ingestionRunId)
            .Where(x => x.TenantId == tenantId)
            .OrderBy(x => x.IngestionLogId)
            .ToListAsync();
    }

    public async Task Add(SeverityEnum severity, int ingestionId, DateTime timeStamp, string tag, string message)
    {
        DbSet.Add(new IngestionLog
        {
            IngestionId = ingestionId,
            TenantId = await GetTenantId(ingestionId),
            Timestamp = timeStamp,
            Severity = severity.Value,
            Tag = tag,
            Message = message
        });
        await Db.SaveChangesAsync();
    }

    public async Task AddRange(IReadOnlyCollection<IngestionLog> logs, int ingestionId)
    {
        var tenantId = await GetTenantId(ingestionId);
        foreach (var log in logs)
        {
            log.IngestionId = ingestionId;
            log.TenantId = tenantId;
        }

        DbSet.AddRange(logs);
        await Db.SaveChangesAsync();
    }

    /// <summary>
    /// A log line carries the tenant of its run; FirstAsync throws for an unknown run.
    /// </summary>
    private Task<int> GetTenantId(int ingestionId)
    {
        return Db.Set<IngestionRun>()
            .Where(x => x.IngestionId == ingestionId)
            .Select(x => x.TenantId)
            .FirstAsync();
    }
}
