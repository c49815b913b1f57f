/*
 * Returns a tenant's migration freeze flags, looked up by GUID or by name, through an in-memory
 * cache whose lifetime is read from environment configuration on each call. Both lookups funnel
 * into Read, which bypasses the cache when that lifetime is zero or negative. Otherwise it caches
 * the repository result under a key that differs per lookup kind, so a GUID entry and a name entry
 * for the same tenant expire independently.
 */
using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Torlatro.Ingestion.Core.Services.Configuration;
using Torlatro.Ingestion.Shared.Environment;
using Microsoft.Extensions.Caching.Memory;

namespace Torlatro.Ingestion.Core.Migration;

public sealed class TenantMigrationFlagCache : ITenantMigrationFlagCache
{
    /// <summary>
    /// Applies when configuration gives no FlagCacheSeconds value, so a cached flag is at most five
    /// seconds old.
    /// </summary>
    internal const int DefaultTtlSeconds = 5;

    private readonly IMemoryCache _memoryCache;
    private readonly ITenantRepository _tenantRepository;
    private readonly IEnvConfigurationProvider _configurationProvider;

    public TenantMigrationFlagCache(
        IMemoryCache memoryCache,
        ITenantRepository tenantRepository,
        IEnvConfigurationProvider configurationProvider)
    {
        _memoryCache = memoryCache;
        _tenantRepository = tenantRepository;
        _configurationProvider = configurationProvider;
    }

    public Task<TenantMigrationFlags> Get(Guid tenantGuid)
        => Read($"tenant:flags:{tenantGuid}", () => _tenantRepository.GetMigrationFlags(tenantGuid));

    public Task<TenantMigrationFlags> GetByName(string tenantName)
        => Read($"tenant:flags:name:{tenantName}", () => _tenantRepository.GetMigrationFlagsByName(tenantName));

    private async Task<TenantMigrationFlags> Read(string key, Func<Task<TenantMigrationFlags>> load)
    {
        // Re-read per use rather than captured at startup, so a config edit takes effect without a restart.
        var seconds = _configurationProvider.Get<MigrationEnvConfiguration>().FlagCacheSeconds
                      ?? DefaultTtlSeconds;

        var ttl = TimeSpan.FromSeconds(seconds);

        // Zero or less disables the cache, so the repository is consulted on every read.
        if (ttl <= TimeSpan.Zero)
            return await load();

        // A null result from the cache or the loader is reported as TenantMigrationFlags.None. The
        // uncached path above returns the loader's result without that substitution.
        return await _memoryCache.GetOrCreateAsync(key, entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = ttl;

            return load();
        }) ?? TenantMigrationFlags.None;
    }
}
