/*
 * Looks up an application version by its major and minor numbers through the base repository's
 * Query.
 */
using Torlatro.Ingestion.Core.Model.Meta;
using Torlatro.Ingestion.Shared.Common;
using Microsoft.EntityFrameworkCore;

namespace Torlatro.Ingestion.Core.Repositories.Interfaces;

public sealed class ApplicationVersionRepository<TContext>(
    TContext db,
    ITenantContext tenant
) : RepositoryBase<Torlatro.Ingestion.Core.Model.Meta.ApplicationVersion, TContext>(db, tenant), IApplicationVersionRepository
    where TContext : DbContext
{
    public async Task<Torlatro.Ingestion.Core.Model.Meta.ApplicationVersion> Get((int Major, int Minor) version, bool throwIfNotFound = true)
    {
        var entity = await Query()
            .Where(x => x.Major == version.Major)
            .Where(x => x.Minor == version.Minor)
            .FirstOrDefaultAsync();
        // When throwIfNotFound is false, the ThrowIfNotFound check is skipped and a missing
        // version comes back as null. If several rows share the same major and minor,
        // FirstOrDefaultAsync returns one of them with no defined order.
        if (throwIfNotFound)
            ThrowIfNotFound($"Application version '{version.Major}.{version.Minor}' does not exists", entity);
        return entity;
    }
}
