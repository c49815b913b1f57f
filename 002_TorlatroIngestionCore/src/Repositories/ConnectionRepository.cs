/*
 * Stores and reads connection records for a tenant through Entity Framework, and registers
 * connections through a stored procedure. Reads and the state change go through QueryTenant, which
 * scopes rows to one tenant and, unless told otherwise, to Active rows without change tracking.
 * CreateOrUpdate checks across all tenants before it calls the procedure, so a connection UUID
 * stays bound to one tenant.
 */
using Torlatro.Ingestion.Core.Model.Connection;
using Torlatro.Ingestion.Core.Model.Meta;
using Torlatro.Ingestion.Core.Model.Procedures;
using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Torlatro.Ingestion.Core.Services;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Torlatro.Ingestion.Core.Repositories;

public sealed class ConnectionRepository<TContext> : RepositoryBase<Connection, TContext>, IConnectionRepository
    where TContext: DbContext
{
    /// <summary>
    /// Data access gateway for stored procedures.
    /// </summary>
    private readonly StoredProcedureService _storedProcedureService;

    /// <summary>
    /// Query limited to rows in the Active state.
    /// </summary>
    private IQueryable<Connection> QueryActive(bool asNoTracking = false) =>
        Query(asNoTracking).Where(x => x.ConnectionStateId == ConnectionStateEnum.Active.Value);

    public ConnectionRepository(
        StoredProcedureService storedProcedureService,
        TContext db,
        ITenantContext tenant)
        : base(db, tenant)
    {
        _storedProcedureService = storedProcedureService;
    }

    public async Task<IReadOnlyCollection<ConnectionVm>> GetAll(int tenantGuid)
    {
        return await QueryTenant(tenantGuid)
            .Select(ConnectionMapping.AsConnectionVM)
            .ToListAsync();
    }

    /// <summary>
    /// tenantGuid is the tenant's UUID, while the read methods filter on the integer TenantId.
    /// </summary>
    public async Task CreateOrUpdate(Guid tenantGuid, Guid connectionGuid, ConnectionInputVm input)
    {
        // Make sure the connection is not already registered under a different tenant
        var conflict = await QueryAllTenants()
            .AnyAsync(x => x.Uuid == connectionGuid && x.Tenant.Uuid != tenantGuid);

        // A UUID held by another tenant is reported as not found.
        if (conflict)
        {
            throw new NotFoundException($"Connection '{connectionGuid}' not found.");
        }

        // The connection is registered with the Active state name whether it is new or already
        // exists.
        await _storedProcedureService.ExecuteNonQueryAsync(
            new RegisterConnectionProcedure(
                tenantGuid,
                connectionGuid,
                input.Name,
                input.Type,
                input.Provider,
                ConnectionStateEnum.Active.Name,
                input.DefinitionJson));
    }

    public async Task<bool> ChangeState(Guid connectionGuid, ConnectionStateEnum state, int tenantId)
    {
        // onlyActive is false so an inactive connection can be switched back to Active.
        var result = await QueryTenant(tenantId, onlyActive: false)
            .Where(x => x.Uuid == connectionGuid)
            .Where(x => x.ConnectionStateId != state.Value)
            .ExecuteUpdateAsync(x =>
                                    x.SetProperty(e => e.ConnectionStateId, state.Value));
        // False means the UUID has no row for this tenant or the connection is already in that
        // state.
        return result > 0;
    }

    public async Task<ConnectionVm> Get(int tenantId, Guid connectionGuid)
    {
        // Only Active connections are found, so an inactive one goes down the not-found path
        // below.
        var connection = await QueryTenant(tenantId)
            .Where(x => x.Uuid == connectionGuid)
            .Select(ConnectionMapping.AsConnectionVM)
            .FirstOrDefaultAsync();

        ThrowIfNotFoundUsingKey(connection, connectionGuid, "UUID");

        return connection;
    }

    public async Task<IReadOnlyCollection<string>> GetConnectedDataSourceWorkers(int tenantId, Guid connectionGuid)
    {
        // One name is returned per data source, so the same worker can appear more than once.
        return await QueryTenant(tenantId)
            .Where(x => x.Uuid == connectionGuid)
            .SelectMany(x => x.DataSources)
            .Select(x => x.Worker.Ident)
            .ToListAsync();
    }

    private IQueryable<Connection> QueryTenant(int tenantId, bool onlyActive = true, bool asNoTracking = true)
    {
        // With the defaults, the query covers Active rows only, read without tracking.
        return (onlyActive ? QueryActive(asNoTracking) : Query(asNoTracking))
            .Where(x => x.Tenant.TenantId == tenantId);
    }
}
