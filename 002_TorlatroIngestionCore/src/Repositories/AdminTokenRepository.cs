using System.Data.Common;
using Torlatro.Ingestion.Core.Model.Meta;
using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Torlatro.Ingestion.Shared.Common;
using Microsoft.EntityFrameworkCore;

namespace Torlatro.Ingestion.Core.Repositories
{
  /// <summary>
  /// Repository over the <see cref="AdminToken"/> entities. Holds only bearer-token hashes;
  /// the plaintext token is never persisted.
  /// </summary>
  public sealed class AdminTokenRepository<TContext>: RepositoryBase<AdminToken, TContext>, IAdminTokenRepository
    where TContext : DbContext
  {
    public AdminTokenRepository(TContext db, ITenantContext tenant)
      : base(db, tenant) { }

    /// <inheritdoc />
    public async Task<AdminToken> Add(string tokenHash, string name, DateTime created, DateTime expires, string? description)
    {
      AdminToken entity = new AdminToken
      {
        TokenHash = tokenHash,
        Name = name,
        Created = created,
        Expires = expires,
        Description = description
      };

      // The entity is returned after SaveChangesAsync so the caller sees the store-generated
      // AdminTokenId.
      Db.Add(entity);
      await Db.SaveChangesAsync();

      return entity;
    }

    // Read back for the per-request authentication. Expiry/revocation enforcement is the caller's
    // responsibility so the lookup stays a plain index seek.
    /// <inheritdoc />
    public Task<AdminToken?> GetByHash(string tokenHash)
    {
      // Tenant-filtered lookup; returns null when no hash matches, and expired or revoked tokens
      // are still returned.
      return Query().FirstOrDefaultAsync(
        x => x.TokenHash == tokenHash
      );
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AdminToken>> GetAll()
    {
      // Newest tokens first, assuming ids ascend with creation.
      IQueryable<AdminToken> query = Query().OrderByDescending(x => x.AdminTokenId);
      return await query.ToListAsync();
    }

    // Throttles the LastUsed write: only refresh when missing or older than LastUsedRefreshInterval.
    private static readonly TimeSpan LastUsedRefreshInterval = TimeSpan.FromMinutes(5);

    /// <inheritdoc />
    public async Task<bool> Revoke(int adminTokenId, DateTime revokedAt)
    {
      // Tenant filter is skipped, so revocation matches by id across tenants. The Revoked == null
      // condition makes a repeat call a no-op that returns false, and it keeps the first
      // revocation time.
      int affected = await Query(useTenant: false).Where(x => x.AdminTokenId == adminTokenId && x.Revoked == null)
        .ExecuteUpdateAsync(s => s.SetProperty(
          x => x.Revoked,
          revokedAt
        ));

      // False means the id does not exist or the token was already revoked.
      return affected > 0;
    }

    /// <inheritdoc />
    public async Task StampLastUsed(int adminTokenId, DateTime now)
    {
      // Example: with now at 12:00 the stamp is written only if LastUsed is null or earlier than
      // 11:55, so frequent requests cause at most one write per five minutes.
      DateTime threshold = now - LastUsedRefreshInterval;

      // Best-effort telemetry; the conditional update keeps the write rare.
      await Query(useTenant: false)
        .Where(x => x.AdminTokenId == adminTokenId && (x.LastUsed == null || x.LastUsed < threshold))
        .ExecuteUpdateAsync(s => s.SetProperty(
          x => x.LastUsed,
          now
        ));
    }
  }
}
