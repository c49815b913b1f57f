/*
 * Reads, creates and moves ingestion runs through their states. Tenant-bound lookups use
 * QueryAllTenants() plus an explicit match on the data source's tenant Uuid; some other lookups
 * use Query() instead. Every state change goes through one private UpdateState, which narrows the
 * target rows by the source states allowed for the new state and then runs a bulk
 * ExecuteUpdateAsync. UpdateState reports only whether any row changed.
 * CancelWaitingAndScheduleNew cancels all New runs of a data source and creates a Scheduled run in
 * a single transaction.
 */
using System.Linq.Expressions;
using Torlatro.Ingestion.Core.Infrastructure;
using Torlatro.Ingestion.Core.Model.Meta;
using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Services;
using Microsoft.EntityFrameworkCore;

namespace Torlatro.Ingestion.Core.Repositories;

public sealed class IngestionRunGlobalRepository(
    IngestionGlobalContext db,
    ITenantContext tenant,
    IIngestionCorrelationContext correlationContext,
    ITimeService timeService
) : RepositoryBase<IngestionRun>(db, tenant), IIngestionRunGlobalRepository
{
    /// <summary>
    /// Source states from which a run may move to any state in OutcomeStateIds.
    /// </summary>
    private static readonly int[] PreOutcomeStateIds =
    [
        IngestionStateEnum.New.Value,
        IngestionStateEnum.Scheduled.Value,
        IngestionStateEnum.IngestionRunning.Value,
        IngestionStateEnum.IngestionSucceeded.Value,
        IngestionStateEnum.ProcessingRunning.Value,
    ];

    /// <summary>
    /// Target states that UpdateState accepts only from PreOutcomeStateIds.
    /// </summary>
    private static readonly int[] OutcomeStateIds =
    [
        IngestionStateEnum.PreviousIngestionFailed.Value,
        IngestionStateEnum.IngestionCanceled.Value,
        IngestionStateEnum.IngestionFailed.Value,
        IngestionStateEnum.ProcessingCanceled.Value,
        IngestionStateEnum.ProcessingFailed.Value,
        IngestionStateEnum.ProcessingSucceeded.Value,
    ];

    /// <summary>
    /// Target states that UpdateState accepts from ProcessingSucceeded or from any state in this
    /// same list.
    /// </summary>
    private static readonly int[] PostProcessingStateIds =
    [
        IngestionStateEnum.TransferringRunning.Value,
        IngestionStateEnum.TransferringCanceled.Value,
        IngestionStateEnum.TransferringFailed.Value,
        IngestionStateEnum.TransferringSucceeded.Value,
        IngestionStateEnum.LoadToMrRunning.Value,
        IngestionStateEnum.LoadToMrCanceled.Value,
        IngestionStateEnum.LoadToMrFailed.Value,
        IngestionStateEnum.LoadToMrSucceeded.Value,
    ];

    /// <summary>
    /// The result is handed to ThrowIfNotFound before it is returned, as in the other id-based
    /// getters.
    /// </summary>
    public async Task<IngestionRun?> GetById(int ingestionRunId)
    {
        var entity = await Query()
            .Where(x => x.IngestionId == ingestionRunId)
            .FirstOrDefaultAsync();
        ThrowIfNotFound(ingestionRunId, entity);
        return entity;
    }

    /// <summary>
    /// The selector is applied after both filters, so only the projected value is queried.
    /// </summary>
    public async Task<T?> GetById<T>(
        int ingestionRunId,
        Guid tenantGuid,
        Expression<Func<IngestionRun, T>> selector)
    {
        var entity = await QueryAllTenants()
            .Where(x => x.IngestionId == ingestionRunId)
            .Where(x => x.DataSource.Tenant.Uuid == tenantGuid)
            .Select(selector)
            .FirstOrDefaultAsync();
        ThrowIfNotFound(ingestionRunId, entity);
        return entity;
    }

    public async Task<IngestionRun?> GetByIdAndTenant(int ingestionRunId, Guid tenantGuid)
    {
        var entity = await QueryAllTenants()
            .Where(x => x.IngestionId == ingestionRunId)
            .Where(x => x.DataSource.Tenant.Uuid == tenantGuid)
            .FirstOrDefaultAsync();
        ThrowIfNotFound(ingestionRunId, entity);
        return entity;
    }

    /// <summary>
    /// Unlike the id-based getters, a missing or other-tenant run simply yields null here.
    /// </summary>
    public Task<IngestionRun?> GetByUuidAndTenant(Guid runUuid, Guid tenantGuid) =>
        QueryAllTenants()
            .Where(x => x.Uuid == runUuid)
            .Where(x => x.DataSource.Tenant.Uuid == tenantGuid)
            .FirstOrDefaultAsync();

    /// <summary>
    /// The highest IngestionId is treated as the latest run, whatever its state.
    /// </summary>
    public Task<IngestionRun?> GetLastIngestion(Guid dataSourceGuid) =>
        QueryAllTenants()
            .Where(x => x.DataSource.Uuid == dataSourceGuid)
            .OrderByDescending(x => x.IngestionId)
            .FirstOrDefaultAsync();

    /// <summary>
    /// Skips runs marked PreviousIngestionFailed, so it returns the newest run that actually
    /// attempted ingestion.
    /// </summary>
    public Task<IngestionRun?> GetLastRealIngestion(Guid dataSourceGuid) =>
        QueryAllTenants()
            .Where(x => x.DataSource.Uuid == dataSourceGuid)
            .Where(x => x.IngestionStateId != IngestionStateEnum.PreviousIngestionFailed.Value)
            .OrderByDescending(x => x.IngestionId)
            .FirstOrDefaultAsync();

    /// <summary>
    /// Uses a strict less-than on the id: for id 10 with runs 4, 7 and 12, it returns run 7.
    /// </summary>
    public Task<IngestionRun?> GetPreviousIngestionRun(int ingestionId, Guid dataSourceGuid) =>
        Query()
            .Where(x => x.DataSource.Uuid == dataSourceGuid)
            .Where(x => x.IngestionId < ingestionId)
            .OrderByDescending(x => x.IngestionId)
            .FirstOrDefaultAsync();

    public async Task<IngestionRun> Create(
        int dataSourceId,
        IngestionFormatType ingestionFormatType,
        IngestionStateEnum? ingestionStateEnum = null,
        string? propertiesJson = null)
    {
        // The run takes the tenant of its data source; FirstAsync throws if no data source has
        // this id.
        var tenantId = await Db.Set<DataSource>()
            .Where(d => d.DataSourceId == dataSourceId)
            .Select(d => d.TenantId)
            .FirstAsync();

        // One timestamp feeds both CreatedAt and StateChangedAt, so a new run's state age starts
        // at creation.
        var now = timeService.GetUtcNow();

        var newIngestion = new IngestionRun
        {
            DataSourceId = dataSourceId,
            TenantId = tenantId,
            Uuid = Guid.NewGuid(),
            CreatedAt = now,
            StateChangedAt = now,
            IngestionStateId = (ingestionStateEnum ?? IngestionStateEnum.New).Value,
            Format = ingestionFormatType.FormatKey,
            ReferenceSid = 0,
            MetadataJson = "{}",
            QueriesXml = "",
            ExecutionLogJson = "{}",
            PropertiesJson = propertiesJson,
            CorrelationId = correlationContext.Current,
        };

        Db.Ingestions.Add(newIngestion);
        // The insert is saved at once and the tracked instance is returned.
        await Db.SaveChangesAsync();
        return newIngestion;
    }

    /// <summary>
    /// This overload matches on the id alone, with no tenant condition.
    /// </summary>
    public Task<bool> UpdateState(int ingestionId, IngestionStateEnum state, string? metadata = null)
        => UpdateState(Db.Ingestions.Where(x => x.IngestionId == ingestionId), state, metadata);

    public Task<bool> UpdateState(int ingestionId, TenantId tenant, IngestionStateEnum state,
        string? metadata = null)
    {
        // The tenant is matched by Guid through the data source, not by the run's own TenantId.
        var command = Db.Ingestions
            .Where(x => x.IngestionId == ingestionId)
            .Where(x => x.DataSource.Tenant.Uuid == tenant.Guid);

        return UpdateState(command, state, metadata);
    }

    private async Task<bool> UpdateState(
        IQueryable<IngestionRun> command,
        IngestionStateEnum state,
        string? metadata)
    {
        // A null result means any current state may be overwritten.
        var allowedSourceStateIds = AllowedSourceStateIds(state);
        var stateChangedAt = timeService.GetUtcNow();

        if (allowedSourceStateIds is not null)
        {
            // Adding the guard to the WHERE clause keeps the check and the write in one statement,
            // so no separate read is needed.
            command = command.Where(x => allowedSourceStateIds.Contains(x.IngestionStateId));
        }

        int rows;
        // With null metadata, MetadataJson keeps its value instead of being cleared.
        if (metadata is null)
        {
            rows = await command.ExecuteUpdateAsync(x =>
                x.SetProperty(e => e.IngestionStateId, state.Value)
                 .SetProperty(e => e.StateChangedAt, stateChangedAt));
        }
        else
        {
            rows = await command.ExecuteUpdateAsync(x =>
                x.SetProperty(e => e.IngestionStateId, state.Value)
                 .SetProperty(e => e.StateChangedAt, stateChangedAt)
                 .SetProperty(e => e.MetadataJson, metadata));
        }

        // False when the id is unknown, the tenant does not match, or the current state is not an
        // allowed source. For example, moving an already IngestionRunning run to IngestionRunning
        // changes no rows.
        return rows > 0;
    }

    /// <summary>
    /// IngestionRunning may follow only Scheduled. Outcome states may follow any pre-outcome state.
    /// Post-processing states may follow ProcessingSucceeded or any post-processing state, so
    /// TransferringFailed to LoadToMrRunning passes. Any other target, such as New or Scheduled,
    /// gets no guard.
    /// </summary>
    private static int[]? AllowedSourceStateIds(IngestionStateEnum target)
    {
        if (target.Value == IngestionStateEnum.IngestionRunning.Value)
        {
            return [IngestionStateEnum.Scheduled.Value];
        }

        if (OutcomeStateIds.Contains(target.Value))
        {
            return PreOutcomeStateIds;
        }

        if (PostProcessingStateIds.Contains(target.Value))
        {
            return [IngestionStateEnum.ProcessingSucceeded.Value, .. PostProcessingStateIds];
        }

        return null;
    }

    /// <summary>
    /// Running runs age from StateChangedAt, or from CreatedAt when that is null. Scheduled runs
    /// age from CreatedAt only, so each state can use its own cutoff.
    /// </summary>
    public async Task<IReadOnlyCollection<StaleIngestionRun>> GetStaleRuns(
        DateTime runningCutoff, DateTime scheduledCutoff) =>
        await QueryAllTenants()
            .Where(x => (x.IngestionStateId == IngestionStateEnum.IngestionRunning.Value &&
                         (x.StateChangedAt ?? x.CreatedAt) < runningCutoff)
                     || (x.IngestionStateId == IngestionStateEnum.Scheduled.Value &&
                         x.CreatedAt < scheduledCutoff))
            .Select(x => new StaleIngestionRun(x.IngestionId, x.DataSource.Uuid,
                x.IngestionStateId, x.CorrelationId))
            .ToListAsync();

    public async Task<IngestionRun> CancelWaitingAndScheduleNew(
        int dataSourceId,
        IngestionFormatType ingestionFormatType,
        string? propertiesJson = null)
    {
        // An execution strategy is required so that a retry replays the whole transactional
        // delegate, not just one statement.
        var strategy = Db.Database.CreateExecutionStrategy();

        // The verification delegate always returns true, so a commit failure that the strategy
        // checks is treated as having succeeded and is not retried.
        return await strategy.ExecuteInTransactionAsync(
            async ct =>
            {
                // This bulk update bypasses the UpdateState guard and leaves StateChangedAt
                // untouched; runs already Scheduled are not cancelled.
                await Db.Ingestions
                    .AsNoTracking()
                    .Where(x => x.DataSourceId == dataSourceId)
                    .Where(x => x.IngestionStateId == IngestionStateEnum.New.Value)
                    .ExecuteUpdateAsync(x => x.SetProperty(
                        e => e.IngestionStateId, IngestionStateEnum.IngestionCanceled.Value), ct);

                // Create saves inside the same transaction, so the cancellations and the new
                // Scheduled run are committed together; the cancellation token is not passed on to
                // it.
                return await Create(dataSourceId, ingestionFormatType,
                    IngestionStateEnum.Scheduled, propertiesJson);
            },
            _ => Task.FromResult(true));
    }

    /// <summary>
    /// Returns null both for an unknown id and for a run that belongs to another tenant.
    /// </summary>
    public Task<string?> GetMetadata(int ingestionId, Guid tenantGuid) =>
        QueryAllTenants()
            .Where(x => x.IngestionId == ingestionId)
            .Where(x => x.DataSource.Tenant.Uuid == tenantGuid)
            .Select(x => x.MetadataJson)
            .FirstOrDefaultAsync();

    /// <summary>
    /// The connection string is read through the run's data source and that source's worker,
    /// filtered by tenant.
    /// </summary>
    public async Task<string> GetWorkerConnectionString(int ingestionId, Guid tenantGuid)
    {
        var entity = await QueryAllTenants()
            .Where(x => x.IngestionId == ingestionId)
            .Where(x => x.DataSource.Tenant.Uuid == tenantGuid)
            .Select(x => x.DataSource.Worker.ConnectionString)
            .FirstOrDefaultAsync();

        ThrowIfNotFound($"Could not find {nameof(IngestionRun)} with  with Id: {ingestionId}", entity);

        return entity;
    }
}
