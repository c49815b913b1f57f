/*
 * Reads and updates data source rows through Entity Framework Core, and registers new or changed
 * sources through stored procedures. Reads start from the base class's Query or QueryAllTenants,
 * or from the private QueryActive and QueryTenant helpers, which add state and tenant filters.
 * Each read then projects rows through DataSourceMapping selectors, so only the mapped columns are
 * fetched. Single-row lookups end in a ThrowIfNotFound helper instead of returning null. State and
 * restart changes run as set-based ExecuteUpdateAsync statements in the database, and their
 * affected-row counts become the boolean results.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Torlatro.Ingestion.Communication.Events;
using Torlatro.Ingestion.Core.Ingestion;
using Torlatro.Ingestion.Core.Model.DataSource;
using Torlatro.Ingestion.Core.Model.Meta;
using Torlatro.Ingestion.Core.Model.Procedures;
using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Torlatro.Ingestion.Core.Services;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Exceptions;
using Torlatro.Ingestion.Shared.Query;

namespace Torlatro.Ingestion.Core.Repositories;

/// <summary>
/// Every query starts from the DataSource entity set that the generic base class is bound to;
/// TContext only has to be some DbContext that contains that set.
/// </summary>
public sealed class DataSourceRepository<TContext> : RepositoryBase<DataSource, TContext>, IDataSourceRepository where TContext : DbContext
{
    /// <summary>
    /// Runs the register procedures built in both CreateOrUpdate overloads; reads never use it.
    /// </summary>
    private readonly IStoredProcedureService _storedProcedureService;

    /// <summary>
    /// Query limited to rows in the Active state.
    /// </summary>
    private IQueryable<DataSource> QueryActive(bool asNoTracking = false) =>
        Query(asNoTracking).Where(x => x.DataSourceStateId == DataSourceStateEnum.Active.Value);

    /// <summary>
    /// The database context and tenant context go to RepositoryBase, which owns Query,
    /// QueryAllTenants and Db.
    /// </summary>
    public DataSourceRepository(TContext db, IStoredProcedureService storedProcedureService, ITenantContext tenant) : base(db, tenant)
    {
        _storedProcedureService = storedProcedureService;
    }

    /// <summary>
    /// The tenant comes from the argument, not the injected context, and only Active rows are
    /// returned; an unknown tenant gives an empty list.
    /// </summary>
    public async Task<IReadOnlyCollection<DataSourceVm>> GetAll(TenantInfo tenant)
    {
        return await QueryActive()
            .Where(x => x.Tenant.TenantId == tenant.Id)
            .Select(DataSourceMapping.AsDataSourceVM)
            .ToListAsync();
    }

    public async Task<TResult> GetByUuid<TResult>(Guid uuid, Expression<Func<DataSource, TResult>> selector)
    {
        // Scoped to the current tenant: the UUID identifies the source within it.
        var dataSource = await Query()
            .Where(x => x.Uuid == uuid)
            .Select(selector)
            .FirstOrDefaultAsync();

        // Runs after the projection, so the null check applies to the selector's result; a
        // selector that maps a found row to null would also throw.
        ThrowIfNotFoundUsingKey<TResult, Guid>(dataSource, uuid, "UUID");
        return dataSource;
    }

    /// <summary>
    /// Schedulable data sources across ALL tenants — the only tenant-unscoped repository read,
    /// by design: the scheduler engine runs one loop across the whole deployment and owns
    /// per-source tenant resolution (MT-4). Active & Cloud only.
    /// </summary>
    public async Task<IReadOnlyCollection<SchedulingDataSourceVm>> GetActiveAndCloud()
    {
        // State and runtime type are matched by their EnumKey strings through the related tables,
        // not by id as QueryActive does.
        var list = await QueryAllTenants()
            .Where(x => x.DataSourceState.EnumKey == DataSourceStateEnum.Active.Name
                        && x.RuntimeType.EnumKey == RuntimeTypeEnum.CloudBased.Name)
            .Select(DataSourceMapping.AsSchedulingVM)
            .ToListAsync();

        return list;
    }

    public async Task<IReadOnlyCollection<SchedulingDataSourceVm>> GetActiveAndCloud(Guid tenantGuid)
    {
        // Same filter as the unscoped overload, narrowed to one tenant by its public Uuid rather
        // than its numeric id.
        var list = await QueryAllTenants()
            .Where(x => x.DataSourceState.EnumKey == DataSourceStateEnum.Active.Name 
                        && x.RuntimeType.EnumKey == RuntimeTypeEnum.CloudBased.Name 
                        && x.Tenant.Uuid == tenantGuid)
            .Select(DataSourceMapping.AsSchedulingVM)
            .ToListAsync();

        return list;
    }

    /// <summary>Distinct cloud-provider identifiers of a tenant's active cloud data sources — the query service builds lightweight engines off these.</summary>
    public async Task<IReadOnlyCollection<string>> GetCloudIdentifiers(Guid tenantGuid)
    {
        // Distinct runs in the database, so two sources on the same provider give one identifier.
        return await QueryAllTenants()
            .Where(x => x.DataSourceState.EnumKey == DataSourceStateEnum.Active.Name
                        && x.RuntimeType.EnumKey == RuntimeTypeEnum.CloudBased.Name
                        && x.Tenant.Uuid == tenantGuid)
            .Select(x => x.DataSourceVersion.DataSourceType.CProvider.EnumKey)
            .Distinct()
            .ToListAsync();
    }

    public async Task<IngestionDataSourceVm> GetById(int dataSourceId)
    {
        var dataSource = await Query()
            .Where(x => x.DataSourceId == dataSourceId)
            .Select(DataSourceMapping.AsVM)
            .FirstOrDefaultAsync();

        // This overload takes the key first and the value second.
        ThrowIfNotFound(dataSourceId, dataSource);
        return dataSource;
    }

    /// <summary>
    /// What the scheduling engine needs to launch a run.
    /// </summary>
    public async Task<SchedulingDataSourceVm> GetSchedulingDataSource(Guid uuid)
    {
        // Unlike GetActiveAndCloud, this lookup does not filter on state or runtime type, so an
        // inactive or non-cloud source still resolves.
        var dataSource = await Query()
            .Where(x => x.Uuid == uuid)
            .Select(DataSourceMapping.AsSchedulingVM)
            .FirstOrDefaultAsync();

        ThrowIfNotFoundUsingKey<SchedulingDataSourceVm, Guid>(dataSource, uuid, "UUID");
        return dataSource;
    }

    public async Task<IngestionDataSourceVm> GetVmById(Guid guid, int tenantId)
    {
        // onlyActive is false, so inactive sources are found too; GetVmByGuid is the active-only
        // counterpart.
        var dataSource = await QueryTenant(tenantId, onlyActive: false)
            .Where(x => x.Uuid == guid)
            .Select(DataSourceMapping.AsVM)
            .FirstOrDefaultAsync();

        ThrowIfNotFoundUsingKey<IngestionDataSourceVm, Guid>(dataSource, guid, "UUID");
        return dataSource;
    }

    public async Task<string> FindIdentifier(Guid dataSourceGuid, Guid tenantGuid)
    {
        // Returns null instead of throwing when the pair does not match, so callers must handle a
        // missing identifier themselves.
        return await QueryAllTenants()
            .Where(x => x.Tenant.Uuid == tenantGuid)
            .Where(x => x.Uuid == dataSourceGuid)
            .Select(x => x.Identifier)
            .FirstOrDefaultAsync();
    }

    public async Task<IngestionDataSourceVm> GetVmByGuid(Guid guid, Guid tenantGuid)
    {
        // The filter needs both the active state and a match on the tenant's Uuid, so an inactive
        // source here throws the same not-found error as an unknown one.
        var dataSource = await QueryActive()
            .Where(x => x.Tenant.Uuid == tenantGuid)
            .Where(x => x.Uuid == guid)
            .Select(DataSourceMapping.AsVM)
            .FirstOrDefaultAsync();

        ThrowIfNotFoundUsingKey<IngestionDataSourceVm, Guid>(dataSource, guid, "UUID");
        return dataSource;
    }

    public async Task<IReadOnlyCollection<IngestionQueryVm>> GetDataSourceQueries(int dataSourceId)
    {
        // Flattens the source's version into its message-version links and keeps only executable
        // ones. ProcessingOrder sets the order in which the queries come back. An unknown id gives
        // an empty list, not an error.
        var ingestionQueries = await Query()
            .Where(x => x.DataSourceId == dataSourceId)
            .SelectMany(x => x.DataSourceVersion.RDataSourceVersionMessageVersions)
            .Where(x => x.CMessageVersion.IsExecutable)
            .OrderBy(x => x.ProcessingOrder)
            .Select(DataSourceMapping.AsIngestionQueryVM)
            .ToListAsync();

        return ingestionQueries;
    }

    /// <summary>
    /// Staging/target store binding for <c>TargetStore</c> actions — independent of the connection.
    /// Throws when the data source has no <c>ingestion_store</c> binding.
    /// </summary>
    public Task<IngestionStoreVm> GetIngestionStore(int dataSourceId)
    {
        // FirstAsync throws InvalidOperationException when no store of that type is bound; when
        // several are bound, which one comes back is not defined, because there is no ordering.
        return Query()
            .Where(x => x.DataSourceId == dataSourceId)
            .SelectMany(x => x.RDataSourceStores)
            .Where(x => x.Store.StoreType.EnumKey == "ingestion_store")
            .Select(DataSourceMapping.AsIngestionStoreVM)
            .FirstAsync();
    }

    public async Task CreateOrUpdate(Guid dataSourceGuid, DataSourceInputVm input, TenantInfo tenant, string workerIdent, Guid connectionGuid)
    {
        // Resolves the type and version for this tenant first, so an unregistered pair throws
        // before any procedure runs.
        var cDataSourceVersion = await GetDataSourceVersion(input.DataSourceType, input.DataSourceVersion, tenant.Id);

        // The ident keeps the first 40 characters. For example, tenant Ident "acme" and type "sql"
        // give 4+1+3+1+36 = 45 characters, so the last 5 characters of the GUID are dropped.
        var procedure = new RegisterDataSourceProcedure(connectionGuid,
            dataSourceGuid,
            $"{tenant.Ident}#{input.DataSourceType}#{dataSourceGuid}".Substring(0, 40),
            input.Name,
            input.Description,
            cDataSourceVersion.DataSourceType.EnumKey,
            cDataSourceVersion.Version,
            DataSourceStateEnum.Active.Name,
            input.RuntimeTypeEnum.Name,
            generateStores: true,
            input.Format,
            workerIdent,
            input.Schedule,
            input.Settings);

        // The source is always registered as Active with store generation on, whatever state it
        // had before.
        await _storedProcedureService.ExecuteNonQueryAsync(procedure);
    }

    public async Task CreateOrUpdate(DataSourceUpdated input, Guid tenantGuid, string workerIdent)
    {
        // The event carries the tenant's Uuid, so it is turned into the numeric id that
        // GetDataSourceVersion filters on; an unknown tenant throws here.
        var tenantId = await GetTenantId(tenantGuid);
        var dataSourceVersion = await GetDataSourceVersion(input.DataSourceType, input.DataSourceVersion, tenantId);

        var connectionProcedure = new RegisterConnectionProcedure(tenantGuid,
            input.Connection.Guid,
            input.ConnectionName,
            input.ConnectionType,
            input.Provider,
            ConnectionStateEnum.Active.Name,
            input.ConnectionDefinition);

        // Registers or updates the connection before the data source, so the connection Guid that
        // the data source procedure names has already been written.
        await _storedProcedureService.ExecuteNonQueryAsync(connectionProcedure);

        var dataSourceProcedure = new RegisterDataSourceProcedure(input.Connection.Guid,
            input.DataSource.Guid,
            input.DataSource.Ident,
            input.DataSourceName,
            input.Description,
            dataSourceVersion.DataSourceType.EnumKey,
            dataSourceVersion.Version,
            DataSourceStateEnum.Active.Name,
            input.RuntimeType,
            generateStores: true,
            input.Format,
            workerIdent,
            input.Schedule,
            input.Settings);

        await _storedProcedureService.ExecuteNonQueryAsync(dataSourceProcedure);
    }

    /// <summary>
    /// Returns true when a row actually changed (Active↔Inactive both ways), false when the source
    /// is unknown or already in the target state — backs idempotent PUT semantics.
    /// </summary>
    public async Task<bool> ChangeState(Guid dataSourceGuid, DataSourceStateEnum state, int? tenantId = null)
    {
        // With an explicit tenantId the unscoped query is narrowed by that id; without one, the
        // base Query is used as it is.
        var query = tenantId is not null
            ? QueryAllTenants(false).Where(x => x.TenantId == tenantId.Value)
            : Query();

        // Skipping rows already in the target state makes a repeated call report no change.
        // Setting an Active source to Inactive updates 1 row and returns true; the same call again
        // updates 0 rows and returns false.
        var affected = await query
            .Where(x => x.Uuid == dataSourceGuid)
            .Where(x => x.DataSourceStateId != state.Value)
            .ExecuteUpdateAsync(x =>
            {
                // A single UPDATE statement in the database; entities already tracked by the
                // context are not refreshed.
                x.SetProperty(e => e.DataSourceStateId, state.Value);
            });

        return affected > 0;
    }

    public async Task<IngestionDataSourceWebhookVm> GetWebhookInfo(Guid uuid)
    {
        // No state filter, so a webhook lookup also resolves inactive sources.
        var dataSource = await Query()
            .Where(x => x.Uuid == uuid)
            .Select(DataSourceMapping.AsWebhookVM)
            .FirstOrDefaultAsync();

        ThrowIfNotFoundUsingKey<IngestionDataSourceWebhookVm, Guid>(dataSource, uuid, "UUID");
        return dataSource;
    }

    /// <summary>
    /// "Is this data source registered for that tenant?" — consulted by topic validation (MT-6).
    /// Checks existence BEFORE liveness so the two failures stay distinguishable: SDK devs get a
    /// 404 for a wrong Ident, a 409 for a real-but-deactivated one.
    /// </summary>
    public async Task Exists(Guid dataSourceGuid, int tenantId)
    {
        // The first check ignores state, so an inactive source passes here and reaches the 409
        // path below.
        bool exists = await QueryTenant(tenantId, onlyActive: false)
            .Where(x => x.Uuid == dataSourceGuid)
            .AnyAsync();

        // false is turned into null so the helper treats it as not found.
        ThrowIfNotFound($"Data source {dataSourceGuid} does not exist for tenant {tenantId}.", exists ? true : null);

        // Topic-bound writes should target an ACTIVE source: an Inactive one is an existing-but-not-usable
        // resource, i.e. a state conflict (409), not a missing one.
        bool isActive = await QueryTenant(tenantId, onlyActive: true)
            .Where(x => x.Uuid == dataSourceGuid)
            .AnyAsync();

        // Reached only for a source that exists but is not Active.
        if (!isActive)
            throw new ConflictException($"Data source {dataSourceGuid} is inactive; reactivate it and re-upload.");
    }

    private async Task<CDataSourceVersion> GetDataSourceVersion(string dataSourceType, string dataSourceVersion, int tenantId)
    {
        // Both the version row and its type row must belong to the tenant, so a type registered
        // for another tenant is not matched.
        var cDataSourceVersion = await Db.Set<CDataSourceVersion>()
            .AsNoTracking()
            .Include(x => x.DataSourceType)
            .Where(x => x.TenantId == tenantId)
            .Where(x => x.DataSourceType.TenantId == tenantId)
            .Where(x => x.DataSourceType.EnumKey == dataSourceType)
            .Where(x => x.Version == dataSourceVersion)
            .FirstOrDefaultAsync();

        // Throws when no version matched; on success the returned entity is untracked, with
        // DataSourceType loaded through Include.
        ThrowIfNotFound($"Data source version '{dataSourceVersion}' of data source type '{dataSourceType}' is not registered " +
                        $"for tenant {tenantId}", cDataSourceVersion);
        return cDataSourceVersion;
    }

    private async Task<int> GetTenantId(Guid tenantGuid)
    {
        // Projecting to int? lets a missing tenant come back as null instead of 0, which the check
        // below can detect.
        var tenantId = await Db.Set<Tenant>()
            .AsNoTracking()
            .Where(x => x.Uuid == tenantGuid)
            .Select(x => (int?)x.TenantId)
            .FirstOrDefaultAsync();

        ThrowIfNotFound($"Could not find {nameof(Tenant)} with UUID: {tenantGuid}", tenantId);
        return tenantId.Value;
    }

    public async Task<IReadOnlyCollection<string>> GetTenantWorkers(int tenantId)
    {
        // Reads the set directly with no state filter, so workers of inactive sources are
        // included; sources without a worker are skipped.
        var workersIdentifiers = await Db.Set<DataSource>()
            .AsNoTracking()
            .Where(x => x.TenantId == tenantId)
            .Where(x => x.Worker != null)
            .Select(x => x.Worker.Ident)
            .Distinct()
            .ToListAsync();

        return workersIdentifiers;
    }

    /// <summary>
    /// Defaults are active-only and untracked; callers pass onlyActive: false to include inactive
    /// rows.
    /// </summary>
    private IQueryable<DataSource> QueryTenant(int tenantId, bool onlyActive = true, bool asNoTracking = true)
    {
        return (onlyActive ? QueryActive(asNoTracking) : Query(asNoTracking))
            .Where(x => x.Tenant.TenantId == tenantId);
    }

    public async Task RequestRestart(Guid dataSourceGuid, int tenantId, string requestedBy, DateTime requestedAt)
    {
        // Overwrites any pending request, so the latest caller and timestamp win; an unknown
        // source updates nothing and does not throw.
        await QueryTenant(tenantId, onlyActive: false)
            .Where(x => x.Uuid == dataSourceGuid)
            .ExecuteUpdateAsync(x => x
                .SetProperty(e => e.RestartRequestedAt, requestedAt)
                .SetProperty(e => e.RestartRequestedBy, requestedBy));
    }

    /// <summary>
    /// With a null honouredRequest any pending request is cleared. With a timestamp, the request is
    /// cleared only if it still matches that value, so a newer request stored after the caller read
    /// the old one survives. Returns false when nothing was pending or the timestamps differ.
    /// </summary>
    public async Task<bool> ClearRestartRequest(Guid dataSourceGuid, int tenantId, DateTime? honouredRequest)
    {
        var rows = await QueryTenant(tenantId, onlyActive: false, asNoTracking: false)
            .Where(x => x.Uuid == dataSourceGuid)
            .Where(x => x.RestartRequestedAt != null)
            .Where(x => honouredRequest == null || x.RestartRequestedAt == honouredRequest.Value)
            .ExecuteUpdateAsync(x => x
                .SetProperty(e => e.RestartRequestedAt, (DateTime?)null)
                .SetProperty(e => e.RestartRequestedBy, (string?)null));

        return rows > 0;
    }

    /// <summary>
    /// Returns null both when no restart is pending and when the source does not exist for the
    /// tenant.
    /// </summary>
    public Task<DateTime?> GetRestartRequestedAt(Guid dataSourceGuid, int tenantId)
    {
        return QueryTenant(tenantId, onlyActive: false)
            .Where(x => x.Uuid == dataSourceGuid)
            .Select(x => x.RestartRequestedAt)
            .FirstOrDefaultAsync();
    }
}
