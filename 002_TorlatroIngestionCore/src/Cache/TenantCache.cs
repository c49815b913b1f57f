/*
 * Looks up tenant info by GUID through an in-memory cache and loads it from the tenant repository
 * on a miss. Find returns null for an unknown tenant, Get turns that null into an
 * AuthenticationException, and Remove evicts the entry so the next lookup reloads it. All three
 * build the same "tenant:{guid}" key.
 */
using System.Security.Authentication;
using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Torlatro.Ingestion.Shared.Common;
using Microsoft.Extensions.Caching.Memory;

namespace Torlatro.Ingestion.Core.Cache;

public sealed class TenantCache : ITenantCache
{
    private readonly IMemoryCache _memoryCache;
    private readonly ITenantRepository _tenantRepository;
    private readonly TimeSpan _defaultAbsoluteExpiration = TimeSpan.FromMinutes(30);
    private readonly TimeSpan _defaultSlidingExpiration = TimeSpan.FromMinutes(10);

    public TenantCache(IMemoryCache memoryCache, ITenantRepository tenantRepository)
    {
        _memoryCache = memoryCache;
        _tenantRepository = tenantRepository;
    }

    public async Task<TenantInfo?> Find(Guid tenantGuid)
    {
        // The wrapper applies the default expirations before the loader runs, so the loader can
        // still override them.
        return await _memoryCache.GetOrCreateAsync($"tenant:{tenantGuid}", Get<Task<TenantInfo?>>(async e =>
        {
            var info = await _tenantRepository.GetInfoByGuid(tenantGuid);
            if (info is null)
            {
                // A missing tenant is not kept. The relative setting is cleared so it cannot
                // override the fixed past time, so the entry expires at once and the next call
                // queries the repository again.
                e.AbsoluteExpirationRelativeToNow = null;
                e.SetAbsoluteExpiration(DateTimeOffset.MinValue);
            }
            return info;
        }));
    }

    public async Task<TenantInfo> Get(Guid tenantGuid)
    {
        var info = await Find(tenantGuid);

        if (info is null)
        {
            throw new AuthenticationException($"No active tenant found for id '{tenantGuid}'.");
        }

        return info;
    }

    public void Remove(Guid tenantGuid)
    {
        _memoryCache.Remove($"tenant:{tenantGuid}");
    }

    private Func<ICacheEntry, TResult> Get<TResult>(Func<ICacheEntry, TResult> factory)
    {
        return cacheEntry =>
        {
            // An entry is dropped after 10 minutes without reads, and at the latest 30 minutes
            // after it was created.
            cacheEntry.SlidingExpiration = _defaultSlidingExpiration;
            cacheEntry.AbsoluteExpirationRelativeToNow = _defaultAbsoluteExpiration;
            return factory(cacheEntry);
        };
    }
}
