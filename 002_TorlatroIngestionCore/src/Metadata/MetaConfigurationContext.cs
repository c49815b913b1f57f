/*
 * Exposes the catalogue entity sets of any supplied DbContext type under fixed property names,
 * each property calling Set on the wrapped context when read. All sets and the save share that one
 * context, so its change tracker covers them together.
 */
using Torlatro.Ingestion.Core.Model.Meta;
using Microsoft.EntityFrameworkCore;

namespace Torlatro.Ingestion.Core.Metadata;

/// <summary>
/// Wraps the generic <see cref="DbContext"/> of the instance's metadata provider,
/// exposing the long-lived catalogue sets regardless of the underlying provider.
/// </summary>
public sealed class MetaConfigurationContext<TContext> : IMetaConfigurationContext
    where TContext : DbContext
{
    private readonly TContext _db;

    public MetaConfigurationContext(TContext db) => _db = db;

    public DbSet<CProvider> Providers => _db.Set<CProvider>();
    public DbSet<CBaseType> BaseTypes => _db.Set<CBaseType>();
    public DbSet<CMessageFormat> MessageFormats => _db.Set<CMessageFormat>();
    public DbSet<CMessageType> MessageTypes => _db.Set<CMessageType>();
    public DbSet<CMessageVersion> MessageVersions => _db.Set<CMessageVersion>();
    public DbSet<CDataSourceType> DataSourceTypes => _db.Set<CDataSourceType>();
    public DbSet<CDataSourceVersion> DataSourceVersions => _db.Set<CDataSourceVersion>();
    public DbSet<RDataSourceVersionMessageVersion> RDataSourceVersionMessageVersions => _db.Set<RDataSourceVersionMessageVersion>();

    /// <summary>
    /// Persists every pending change tracked by the wrapped context, whichever of these sets it
    /// came through, in one call; the token cancels the save.
    /// </summary>
    public Task SaveChangesAsync(CancellationToken ct) => _db.SaveChangesAsync(ct);
}
