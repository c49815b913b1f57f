/*
 * Creates and reads ingestion run records for worker code through the worker database context.
 * Create finds the tenant of the given data source, builds a run with default fields and saves it
 * at once. UpdateState writes the state column straight to the database without loading the run.
 * GetEvent fetches one event of a given type for a run. FindByReferenceId and GetByReferenceId
 * find the newest run for a reference id within a tenant given by its Guid, not by the current
 * tenant context.
 */
using Torlatro.Ingestion.Core.Infrastructure;
using Torlatro.Ingestion.Core.Model.Meta;
using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Services;
using Microsoft.EntityFrameworkCore;

namespace Torlatro.Ingestion.Core.Repositories;

public sealed class IngestionRunWorkerRepository : RepositoryBase<IngestionRun, IngestionWorkerContext>, IIngestionRunWorkerRepository
{
    private readonly IIngestionCorrelationContext _correlationContext;
    private readonly ITimeService _timeService;

    public IngestionRunWorkerRepository(IngestionWorkerContext db, ITenantContext tenant,
        IIngestionCorrelationContext correlationContext, ITimeService timeService)
        : base(db, tenant)
    {
        _correlationContext = correlationContext;
        _timeService = timeService;
    }

    public async Task<IngestionRun> Create(int dataSourceId, IngestionFormatType ingestionFormatType,
        int? referenceIngestionId, IngestionStateEnum? ingestionStateEnum = null, string? propertiesJson = null)
    {
        // The tenant comes from the data source row, not from the current tenant context;
        // FirstAsync throws when the data source id does not exist, so nothing is added.
        var tenantId = await Db.Set<DataSource>().Where(d => d.DataSourceId == dataSourceId)
            .Select(d => d.TenantId).FirstAsync();

        // The state is New unless a state is passed, and CorrelationId is whatever the correlation
        // context holds at creation time.
        var newIngestion = new IngestionRun
        {
            DataSourceId = dataSourceId,
            TenantId = tenantId,
            Uuid = Guid.NewGuid(),
            CreatedAt = _timeService.GetUtcNow(),
            IngestionStateId = (ingestionStateEnum ?? IngestionStateEnum.New).Value,
            Format = ingestionFormatType.FormatKey,
            ReferenceSid = referenceIngestionId,
            MetadataJson = "{}",
            QueriesXml = "",
            ExecutionLogJson = "{}",
            PropertiesJson = propertiesJson,
            CorrelationId = _correlationContext.Current
        };

        Db.Ingestions.Add(newIngestion);
        // The run is saved immediately, so the returned entity is already persisted and tracked by
        // this context.
        await Db.SaveChangesAsync();
        return newIngestion;
    }

    public async Task UpdateState(int ingestionId, IngestionStateEnum state)
    {
        // ExecuteUpdateAsync runs one UPDATE in the database and bypasses the change tracker, so a
        // run already tracked here keeps its old state in memory; an unknown id updates zero rows
        // without error.
        await Db.Ingestions.Where(x => x.IngestionId == ingestionId)
                    .ExecuteUpdateAsync(x => x.SetProperty(e => e.IngestionStateId, state.Value));
    }
    
    public async Task<IngestionEvent?> GetEvent(int ingestionId, Shared.Enums.IngestionEventType ingestionEventType, bool throwIfNotFound = false)
    {
        // The query has no ordering, so when a run has several events of the same type any one of
        // them may come back.
        var ingestionEvent = await Db.IngestionEvents
            .Where(x => x.IngestionId == ingestionId)
            .FirstOrDefaultAsync(x => x.IngestionEventTypeId == ingestionEventType.Value);

        // Without the flag a missing event returns null; with it, a NotFoundException names
        // IngestionEvent and the ingestion id.
        if (throwIfNotFound)
        {
            ThrowIfNotFound(ingestionId, ingestionEvent);
        }

        return ingestionEvent;
    }
    
    public async Task<IngestionRun?> FindByReferenceId(int referenceId, Guid tenantGuid)
    {
        // Skips the current-tenant filter and tracking, matching the tenant through
        // DataSource.Tenant.Uuid instead; when runs 10 and 14 share reference id 7, descending
        // IngestionId returns run 14.
        return await QueryAllTenants()
            .Where(x => x.DataSource.Tenant.Uuid == tenantGuid)
            .Where(x => x.ReferenceSid == referenceId)
            .OrderByDescending(x => x.IngestionId)
            .FirstOrDefaultAsync();
    }

    public async Task<IngestionRun> GetByReferenceId(int referenceId, Guid tenantGuid)
    {
        var ingestion = await FindByReferenceId(referenceId, tenantGuid);
        // Throws NotFoundException naming IngestionRun and referenceId when nothing is found, so
        // the null-forgiving return only sees a value.
        ThrowIfNotFoundUsingKey(ingestion, referenceId, "referenceId");
        return ingestion!;
    }
}
