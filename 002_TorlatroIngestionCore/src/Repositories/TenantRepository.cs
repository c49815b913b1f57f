/*
 * Stores and changes tenant rows through EF Core: reads go through the base class's Query(), new
 * tenants are registered by a stored procedure, and later changes use set-based ExecuteUpdateAsync
 * calls that write straight to the database without loading entities. A tenant's lifecycle moves
 * between Active, Inactive and Deleted. Each state change filters on the expected current state,
 * so a call on a tenant in the wrong state updates zero rows rather than failing. The stored
 * procedure returns no entity, so the registration methods read the tenant back by GUID after it
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Torlatro.Ingestion.Core.Migration;
using Torlatro.Ingestion.Core.Model.Meta;
using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Torlatro.Ingestion.Core.Services;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;
using Torlatro.Ingestion.Core.Model.Procedures;

namespace Torlatro.Ingestion.Core.Repositories;

public sealed class TenantRepository<TContext>(
        TContext db, 
        StoredProcedureService storedProcedureService,
        ITenantContext tenant)
    : RepositoryBase<Tenant, TContext>(db, tenant), ITenantRepository
    where TContext : DbContext
{
    /// <summary>
    /// Executes the tenant registration procedure used by both Add and GetOrAdd.
    /// </summary>
    private readonly StoredProcedureService _storedProcedureService = storedProcedureService;

    public async Task<Tenant> GetById(int tenantId)
    {
        // Returns null when no row matches, unlike GetByName, which throws by default.
        return await Query().FirstOrDefaultAsync(x => x.TenantId == tenantId);
    }

    public async Task<Tenant> GetByName(string tenantName, bool throwIfNotFound = true)
    {
        var tenant = await Query().FirstOrDefaultAsync(x => x.Identifier == tenantName);

        // With throwIfNotFound false, a missing name returns null instead of throwing.
        if (tenant == null && throwIfNotFound)
        {
            throw new NotFoundException(tenantName);
        }

        return tenant;
    }

    public async Task<Tenant> GetOrAdd(Guid tenantGuid, string tenantIdent)
    {
        // Looks up the tenant without throwing so that a missing GUID leads to registration rather
        // than an error.
        var tenant = await Get(tenantGuid, false);

        if (tenant == null)
        {
            // Registers the tenant as Active with no webhook URL, token or version, leaving them
            // for a later Update.
            await _storedProcedureService.ExecuteNonQueryAsync(new RegisterTenantProcedure(
                tenantGuid,
                tenantIdent,
                TenantStateEnum.Active,
                null,
                null, 
                null));
        }

        if (tenant == null)
        {
            // Reads back the row the procedure just created. Get is called with throwIfNotFound
            // left at true, so the row passes through ThrowIfNotFoundUsingKey.
            tenant = await Get(tenantGuid);
        }

        return tenant;
    }

    public async Task<Tenant> Add(Guid tenantGuid,
        string tenantIdent,
        string webhookUrl,
        string webhookToken,
        int? versionId = null,
        string jwkSet = null)
    {
        // Only Active tenants block a new identifier. Inactive tenants do not block it, and
        // deleted tenants have already had their identifier suffixed by Invalidate.
        var tenant = await Query(true)
            .Where(x => x.TenantStateId == TenantStateEnum.Active.Value)
            .Where(x => x.Identifier == tenantIdent)
            .FirstOrDefaultAsync();

        if (tenant != null)
        {
            throw new ConflictException($"Tenant with same Ident '{tenantIdent}' already exists");
        }

        await _storedProcedureService.ExecuteNonQueryAsync(new RegisterTenantProcedure(
            tenantGuid,
            tenantIdent,
            TenantStateEnum.Active,
            webhookUrl,
            webhookToken,
            versionId));

        // The procedure returns nothing, so the new row and its database-assigned TenantId are
        // fetched by GUID.
        tenant = await Get(tenantGuid);

        // The JWK set is written after registration; this also resets JwkSetVerifiedAt.
        if (jwkSet != null)
        {
            // Only jwkSet is non-null here, so Update changes JwkSet and clears JwkSetVerifiedAt
            // and nothing else.
            await Update(tenant.TenantId, null, null, null, jwkSet);
            // ExecuteUpdateAsync does not touch the loaded entity, so the returned object is
            // patched by hand to match the row.
            tenant.JwkSet = jwkSet;
        }

        return tenant;
    }

    public async Task Update(int tenantId, string webhookUrl, string webhookToken, int? versionId, string jwkSet = null)
    {
        // Null means "leave unchanged" for every argument, so this method cannot clear a column.
        // When all arguments are null there is nothing to set and no query is sent.
        if (webhookUrl == null && webhookToken == null && !versionId.HasValue && jwkSet == null)
        {
            return;
        }

        // Setters are added only for supplied values. For example, Update(5, null, "t", null)
        // writes WebhookToken on tenant 5 alone.
        await Query(true)
            .Where(x => x.TenantId == tenantId)
            .ExecuteUpdateAsync(s =>
            {
                if (webhookUrl != null)
                {
                    s.SetProperty(e => e.WebhookUrl, webhookUrl);
                }

                if (webhookToken != null)
                {
                    s.SetProperty(e => e.WebhookToken, webhookToken);
                }

                if (versionId.HasValue)
                {
                    s.SetProperty(e => e.ApplicationVersionId, versionId);
                }

                if (jwkSet != null)
                {
                    // A new key set invalidates any earlier verification, so the timestamp is
                    // reset in the same statement.
                    s.SetProperty(e => e.JwkSet, jwkSet)
                        .SetProperty(e => e.JwkSetVerifiedAt, (DateTime?)null);
                }
            });
    }

    /// <summary>
    /// Sets JwkSetVerifiedAt to the supplied timestamp.
    /// No-op when the tenant has no JwkSet or it is already verified.
    /// </summary>
    public async Task MarkJwkSetVerified(int tenantId, DateTime verifiedAt)
    {
        // The null checks on JwkSet and JwkSetVerifiedAt make repeat calls affect zero rows, so
        // the first verification time is kept.
        await Query(true)
            .Where(x => x.TenantId == tenantId)
            .Where(x => x.JwkSet != null)
            .Where(x => x.JwkSetVerifiedAt == null)
            .ExecuteUpdateAsync(s => s.SetProperty(e => e.JwkSetVerifiedAt, verifiedAt));
    }

    public async Task Invalidate(int tenantId)
    {
        // Soft delete that applies only to an Active tenant, so an Inactive tenant is left
        // unchanged. The identifier gets a suffix, for example "acme" with id 42 becomes "acme
        // (deleted) (42)", which frees the name for Add and GetLiveByName.
        await Query()
            .Where(x => x.TenantStateId == TenantStateEnum.Active.Value)
            .Where(x => x.TenantId == tenantId)
            .ExecuteUpdateAsync(x => x.SetProperty(
                tenant => tenant.TenantStateId, TenantStateEnum.Deleted.Value)
                .SetProperty(
                tenant => tenant.Identifier, tenant => tenant.Identifier + " (deleted) (" + tenant.TenantId + ")"));
    }

    public async Task Invalidate(Guid tenantGuid)
    {
        // Same soft delete as the id overload, matched by GUID instead.
        await Query()
            .Where(x => x.TenantStateId == TenantStateEnum.Active.Value)
            .Where(x => x.Uuid == tenantGuid)
            .ExecuteUpdateAsync(x => x.SetProperty(
                tenant => tenant.TenantStateId, TenantStateEnum.Deleted.Value)
                .SetProperty(
                tenant => tenant.Identifier, tenant => tenant.Identifier + " (deleted) (" + tenant.TenantId + ")"));
    }

    public async Task<int> Deactivate(int tenantId)
    {
        var query =  Query()
            .Where(x => x.TenantStateId == TenantStateEnum.Active.Value)
            .Where(x => x.TenantId == tenantId);

        // Returns the number of rows changed. Zero means the id was not found or the tenant was
        // not Active.
        return await query.ExecuteUpdateAsync(p => p.SetProperty(
                x => x.TenantStateId, TenantStateEnum.Inactive.Value));
    }

    public async Task<int> Deactivate(Guid tenantGuid)
    {
        var query = Query()
            .Where(x => x.TenantStateId == TenantStateEnum.Active.Value)
            .Where(x => x.Uuid == tenantGuid);

        return await query.ExecuteUpdateAsync(p => p.SetProperty(
            x => x.TenantStateId, TenantStateEnum.Inactive.Value));
    }

    /// <summary>
    /// Only Inactive tenants can return to Active. A Deleted tenant is never matched here.
    /// </summary>
    public async Task<int> Reactivate(int tenantId)
    {
        var query = Query()
            .Where(x => x.TenantStateId == TenantStateEnum.Inactive.Value)
            .Where(x => x.TenantId == tenantId);

        return await query.ExecuteUpdateAsync(p => p.SetProperty(
            x => x.TenantStateId, TenantStateEnum.Active.Value));
    }

    public async Task<int> Reactivate(Guid tenantGuid)
    {
        var query = Query()
            .Where(x => x.TenantStateId == TenantStateEnum.Inactive.Value)
            .Where(x => x.Uuid == tenantGuid);

        return await query.ExecuteUpdateAsync(p => p.SetProperty(
            x => x.TenantStateId, TenantStateEnum.Active.Value));
    }
    
    public async Task<IReadOnlyCollection<Tenant>> GetActive()
    {
        var tenants = await Query()
            .Where(x => x.TenantStateId == TenantStateEnum.Active.Value)
            .ToListAsync();

        return tenants;
    }

    /// <summary>
    /// Every tenant that hasn't been deleted — Active + Inactive.
    /// </summary>
    public async Task<IReadOnlyCollection<Tenant>> GetNotDeleted()
    {
        // Includes both Active and Inactive tenants.
        var tenants = await Query()
            .Where(x => x.TenantStateId != TenantStateEnum.Deleted.Value)
            .ToListAsync();

        return tenants;
    }

    public Task<Tenant> GetLiveByName(string tenantName)
    {
        // Inactive tenants are returned as well. Deleted tenants could not match anyway because
        // Invalidate renames them.
        return Query()
            .Where(x => x.TenantStateId != TenantStateEnum.Deleted.Value)
            .Where(x => x.Identifier == tenantName)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Projects an active tenant straight into a TenantInfo instead of loading
    /// the full Tenant and ApplicationVersion entities.
    /// </summary>
    public async Task<TenantInfo> GetInfoByGuid(Guid tenantGuid)
    {
        // The version comes from the ApplicationVersion navigation inside the projection, and the
        // result is null when no Active tenant has this GUID.
        return await Query()
            .Where(x => x.TenantStateId == TenantStateEnum.Active.Value)
            .Where(x => x.Uuid == tenantGuid)
            .Select(x => new TenantInfo
            {
                Id = x.TenantId,
                Ident = x.Identifier,
                Guid = x.Uuid,
                Url = x.WebhookUrl,
                Version = new ApplicationVersionInfo(x.ApplicationVersion.Major, x.ApplicationVersion.Minor),
                CredentialKeyMigrated = x.CredentialKeyMigrated,
                MigratedAt = x.MigratedAt,
                ConfigFrozenAt = x.ConfigFrozenAt
            })
            .FirstOrDefaultAsync();
    }

    public async Task SetMigrationFlags(Guid tenantGuid, DateTime? migratedAt, DateTime? configFrozenAt)
    {
        // No state filter is applied, and both columns are always written. Passing null for either
        // value clears that column.
        await Query()
            .Where(x => x.Uuid == tenantGuid)
            .ExecuteUpdateAsync(x => x.SetProperty(p => p.MigratedAt, migratedAt)
                                      .SetProperty(p => p.ConfigFrozenAt, configFrozenAt));
    }

    /// <summary>
    /// Read only the two migration-state columns, without tracking.
    /// </summary>
    public async Task<TenantMigrationFlags> GetMigrationFlags(Guid tenantGuid)
    {
        var snapshot = await Query(true)
            .AsNoTracking()
            .Where(x => x.Uuid == tenantGuid)
            .Select(x => new TenantMigrationFlags(x.MigratedAt, x.ConfigFrozenAt))
            .FirstOrDefaultAsync();
        // A missing tenant yields TenantMigrationFlags.None instead of null, so callers need no
        // null check.
        return snapshot ?? TenantMigrationFlags.None;
    }

    /// <inheritdoc />
    public async Task<TenantMigrationFlags> GetMigrationFlagsByName(string tenantName)
    {
        // Matches tenants in any state. A deleted tenant's renamed identifier will not match its
        // old name, so that lookup falls back to None.
        var snapshot = await Query(true)
            .AsNoTracking()
            .Where(x => x.Identifier == tenantName)
            .Select(x => new TenantMigrationFlags(x.MigratedAt, x.ConfigFrozenAt))
            .FirstOrDefaultAsync();
        return snapshot ?? TenantMigrationFlags.None;
    }

    public async Task<bool> SetCredentialKeyMigrated(int tenantId)
    {
        var affected = await Query()
            .Where(x => x.TenantId == tenantId)
            .ExecuteUpdateAsync(r => r.SetProperty(x => x.CredentialKeyMigrated, true));
        // True only when exactly one row changed; an unknown id gives false. A tenant whose flag
        // was already set still reports true.
        return affected == 1;
    }

    public Task<Tenant> FindByGuid(Guid tenantGuid)
    {
        // No state filter, so Deleted and Inactive tenants are returned too.
        return Query()
            .Where(x => x.Uuid == tenantGuid)
            .FirstOrDefaultAsync();
    }

    public Task<Tenant> GetActiveByGuid(Guid tenantGuid)
    {
        return Query()
            .Where(x => x.TenantStateId == TenantStateEnum.Active.Value)
            .Where(x => x.Uuid == tenantGuid)
            .FirstOrDefaultAsync();
    }

    private async Task<Tenant> Get(Guid tenantGuid, bool throwIfNotFound = true)
    {
        // The lookup ignores state, so GetOrAdd finds a Deleted tenant by GUID and does not
        // register it again.
        var entity = await Query()
            .Where(x => x.Uuid == tenantGuid)
            .FirstOrDefaultAsync();

        if (throwIfNotFound)
        {
            ThrowIfNotFoundUsingKey(entity, tenantGuid, "Uuid");
        }
        return entity;
    }
}
