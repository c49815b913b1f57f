/*
 * Base class for repositories that supplies a typed DbSet, a query that can limit tenant-owned
 * entities to the current tenant, an unfiltered query, and helpers that throw NotFoundException
 * for missing rows. The second class fixes the context to IngestionGlobalContext.
 */
using Torlatro.Ingestion.Core.Infrastructure;
using Torlatro.Ingestion.Core.Model;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Torlatro.Ingestion.Core.Repositories;

public abstract class RepositoryBase<T, TContext>
    where T : class
    where TContext : DbContext
{
    private readonly ITenantContext _tenant;
    protected TContext Db { get; }
    protected RepositoryBase(TContext db, ITenantContext tenant)
    {
        Db = db;
        _tenant = tenant;
    }

    /// <summary>
    /// Evaluated once per closed type T, so the interface check is not repeated for every query.
    /// </summary>
    private static readonly bool IsTenantOwned = typeof(ITenantOwned).IsAssignableFrom(typeof(T));

    protected DbSet<T> DbSet => Db.Set<T>();

    /// <summary>
    /// Tenant-owned rows are limited to the current tenant unless useTenant is false; other
    /// entities are not filtered. Tracked unless asNoTracking is set.
    /// </summary>
    protected IQueryable<T> Query(bool asNoTracking = false, bool useTenant = true)
    {
        IQueryable<T> query = asNoTracking ? DbSet.AsNoTracking() : DbSet;
        if (useTenant && IsTenantOwned)
        {
            // The tenant id is read when the query is built; EF.Property reads TenantId by name,
            // so T needs no cast but must map an int TenantId.
            var tenantId = _tenant.Current.Id;
            query = query.Where(x => EF.Property<int>(x, nameof(ITenantOwned.TenantId)) == tenantId);
        }

        return query;
    }

    /// <summary>
    /// Unlike Query, this defaults to untracked results and never filters by tenant.
    /// </summary>
    protected IQueryable<T> QueryAllTenants(bool asNoTracking = true)
    {
        return asNoTracking ? DbSet.AsNoTracking() : DbSet;
    }

    protected static void ThrowIfNotFound<TEntity>(int id, TEntity entity)
    {
        ThrowIfNotFound($"Could not find {typeof(TEntity).Name} with Id: {id}", entity);
    }

    protected static void ThrowIfNotFoundUsingKey<TEntity, TKey>(TEntity entity, TKey key, string keyText = "key")
    {
        // A null key prints as empty text in the message.
        ThrowIfNotFound($"Could not find {typeof(TEntity).Name} with {keyText}: {key?.ToString()}", entity);
    }

    protected static void ThrowIfNotFound(string message, object? entity)
    {
        // Only null counts as missing; a value-type entity is boxed and never null here.
        if (entity == null)
        {
            throw new NotFoundException(message);
        }
    }
}

public abstract class RepositoryBase<T> : RepositoryBase<T, IngestionGlobalContext> where T : class
{
    protected RepositoryBase(IngestionGlobalContext db, ITenantContext tenant) : base(db, tenant)
    {
    }

}
