/*
 * Reads and stages signing keys by status text. Add only stages a key in the context and Save
 * commits it, so callers must call Save after Add for the key to persist.
 */
using Torlatro.Ingestion.Core.Model.Token;
using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Torlatro.Ingestion.Core.Repositories;

public sealed class SigningKeyRepository<TContext> : ISigningKeyRepository
    where TContext : DbContext
{
    private readonly TContext _db;

    public SigningKeyRepository(TContext db)
    {
        _db = db;
    }

    /// <summary>
    /// SingleOrDefaultAsync returns null when no key is ACTIVE and throws when more than one is.
    /// </summary>
    public Task<SigningKey?> GetActive() =>
        _db.Set<SigningKey>().SingleOrDefaultAsync(x => x.Status == "ACTIVE");

    /// <summary>
    /// Returns both ACTIVE and RETIRING keys, newest Added first.
    /// </summary>
    public Task<List<SigningKey>> GetPublishable() =>
        _db.Set<SigningKey>()
            .Where(x => x.Status == "ACTIVE" || x.Status == "RETIRING")
            .OrderByDescending(x => x.Added)
            .ToListAsync();

    public async Task Add(SigningKey key) =>
        await _db.Set<SigningKey>().AddAsync(key);

    public Task Save() => _db.SaveChangesAsync();
}
