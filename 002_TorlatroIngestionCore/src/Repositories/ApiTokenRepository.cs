/*
 * Stores per-tenant API tokens and reads them back. Add builds a token with a random 20-character
 * value, checks it against stored tokens and saves it. Get returns the newest token for a tenant
 * and role. InvalidateAll and ShortenTenantTokenExpiryToGrace run set-based updates straight in
 * the database, without loading or tracking the rows.
 */
using System.Security.Cryptography;
using Torlatro.Ingestion.Core.Infrastructure;
using Torlatro.Ingestion.Core.Model.Token;
using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Shared.Exceptions;
using Torlatro.Ingestion.Shared.Services;
using Microsoft.EntityFrameworkCore;

namespace Torlatro.Ingestion.Core.Repositories;

public sealed class ApiTokenRepository(IngestionGlobalContext db, ITimeService timeService, ITenantContext tenant)
    : RepositoryBase<ApiToken, IngestionGlobalContext>(db, tenant), IApiTokenRepository
{
    private readonly ITimeService _timeService = timeService;

    /// <summary>
    /// When several tokens share tenant and role, the one with the highest Id is returned. A
    /// missing token yields null unless throwIfNotFound is set.
    /// </summary>
    public async Task<ApiToken?> Get(int tenantId, string role, bool throwIfNotFound = false)
    {
        var result = await Query()
            .Where(x => x.TenantId == tenantId)
            .Where(x => x.Role == role)
            .OrderByDescending(x => x.Id)
            .FirstOrDefaultAsync();
        if (throwIfNotFound && result == null) throw new NotFoundException($"ApiToken for tenant '{tenantId}' and role '{role}' does not exist");
        return result;
    }

    public async Task<ApiToken> Add(int tenantId, string role, string name, TimeSpan? lifetime = null)
    {
        var utcNow = _timeService.GetUtcNow();

        // Without a lifetime the token expires ten years after now. With a 30-day lifetime it
        // expires 30 days after the same utcNow stored in Added.
        var token = new ApiToken
        {
            TenantId = tenantId,
            Role = role,
            Name = name,
            Added = utcNow,
            Expiration = lifetime.HasValue ? utcNow.Add(lifetime.Value) : utcNow.AddYears(10)
        };

        Db.Add(token);

        var exists = true;
        // A new random value is drawn until the database query finds no token with it. With 62
        // characters over 20 positions, a repeat is rare.
        while (exists)
        {
            token.Token = CreateToken(20);
            exists = await Query().Where(x => x.Token == token.Token).AnyAsync();
        }

        await Db.SaveChangesAsync();

        return token;
    }

    /// <summary>
    /// Every matching token of the tenant gets expiration set to now and is marked revoked.
    /// Entities already loaded in the context keep their old values.
    /// </summary>
    public async Task InvalidateAll(int tenantId)
    {
        var timeStamp = _timeService.GetUtcNow();

        await Query()
            .Where(x => x.TenantId == tenantId)
            .ExecuteUpdateAsync(p => p
                .SetProperty(x => x.Expiration, timeStamp)
                .SetProperty(x => x.IsRevoked, true)
            );
    }


    /// <summary>
    /// Only tenant-role tokens expiring after graceExpiry are pulled back to it. Tokens that
    /// already expire earlier keep their time, so no expiry is ever extended.
    /// </summary>
    public Task ShortenTenantTokenExpiryToGrace(int tenantId, DateTime graceExpiry) =>
        Query().Where(x => x.TenantId == tenantId).Where(x => x.Role == "tenant").Where(x => x.Expiration > graceExpiry)
            .ExecuteUpdateAsync(p => p.SetProperty(x => x.Expiration, graceExpiry));

    /// <summary>
    /// Each character is drawn uniformly by RandomNumberGenerator from the 62 digits and ASCII
    /// letters.
    /// </summary>
    private static string CreateToken(int length)
    {
        return RandomNumberGenerator.GetString("0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz", length);
    }
}
