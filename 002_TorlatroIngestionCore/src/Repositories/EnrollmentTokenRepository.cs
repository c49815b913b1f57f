/*
 * Stores enrollment tokens by their hash and handles one-time consumption. Add saves a new token
 * at once, and GetByHash looks one up. TryConsume marks a token used with a single conditional
 * UPDATE, and WriteConsumeResult then records the created tenant and nonce hash on that token's
 * row.
 */
using Torlatro.Ingestion.Core.Model.Meta;
using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Torlatro.Ingestion.Shared.Common;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Torlatro.Ingestion.Core.Repositories;

public sealed class EnrollmentTokenRepository<TContext>(TContext db, ITenantContext tenant)
    : RepositoryBase<EnrollmentToken, TContext>(db, tenant), IEnrollmentTokenRepository
    where TContext : DbContext
{
    public async Task<EnrollmentToken> Add(string tokenHash, DateTime created, DateTime expires, string expectedName, string description)
    {
        var entity = new EnrollmentToken
        {
            TokenHash = tokenHash,
            Created = created,
            Expires = expires,
            ExpectedName = expectedName,
            Description = description
        };
        Db.Add(entity);
        // The token is saved before it is returned, so the caller gets an entity that is already
        // stored.
        await Db.SaveChangesAsync();
        return entity;
    }

    public Task<EnrollmentToken> GetByHash(string tokenHash)
        => Query(true).FirstOrDefaultAsync(x => x.TokenHash == tokenHash);

    public async Task<int> TryConsume(string tokenHash, DateTime nowUtc)
    {
        // Conditional mark-used: SET Consumed = now WHERE hash AND unconsumed AND
        // unexpired, issued as a single UPDATE statement.  The returned row count tells
        // whether this call consumed the token.
        return await Query()
            .Where(x => x.TokenHash == tokenHash && x.Consumed == null && x.Expires > nowUtc)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.Consumed, nowUtc));
    }

    public async Task WriteConsumeResult(int enrollmentTokenId, Guid createdTenantUuid, string nonceHash)
    {
        // ExecuteUpdateAsync writes straight to the database without SaveChanges. The row is
        // matched by id only, and its consumed state is not checked again.
        await Query()
            .Where(x => x.EnrollmentTokenId == enrollmentTokenId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.CreatedTenantUuid, createdTenantUuid)
                .SetProperty(x => x.NonceHash, nonceHash));
    }
}
