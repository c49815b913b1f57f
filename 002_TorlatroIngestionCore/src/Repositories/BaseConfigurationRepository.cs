/*
 * Creates and reads base configuration rows for any DbContext type. Each new row is given a fresh
 * version id from the version service before it is saved. A lookup by id also loads the owning
 * tenant.
 */
using Microsoft.EntityFrameworkCore;
using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Torlatro.Ingestion.Core.Model.Meta;
using Torlatro.Ingestion.Core.Common;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Core.Services;

namespace Torlatro.Ingestion.Core.Repositories;

public sealed class BaseConfigurationRepository<TContext>(TContext db, IVersionService versionService, ITenantContext tenant)
    : RepositoryBase<BaseConfiguration, TContext>(db, tenant), IBaseConfigurationRepository
    where TContext : DbContext
{
    private readonly IVersionService _versionService = versionService;

    public async Task<BaseConfiguration> Create(
        int tenantId,
        string configuration)
    {
        // The version id is fetched before the entity is built, so the row is inserted with it.
        var configurationVersionId = await _versionService.GetNewVersionId();

        var entity = new BaseConfiguration
        {
            TenantId = tenantId,
            Configuration = configuration,
            VersionId = configurationVersionId
        };

        DbSet.Add(entity);
        await Db.SaveChangesAsync();
        return entity;
    }

    public async Task<BaseConfiguration> GetConfigurationById(int id)
    {
        // The tenant navigation is included, so callers can read it without a further query.
        var result = await Query()
            .Include(x => x.Tenant)
            .Where(x => x.BaseConfigurationId == id)
            .FirstOrDefaultAsync();
        // The base-class check runs on a missing row before the result is returned.
        ThrowIfNotFound(id, result);
        return result;
    }
}
