/*
 * Declares API token storage per tenant and role: lookup, adding with an optional lifetime,
 * invalidating all tokens, and shortening expiry to a given grace time.
 */
using Torlatro.Ingestion.Core.Model.Token;

namespace Torlatro.Ingestion.Core.Repositories;

public interface IApiTokenRepository
{
    Task<ApiToken> Get(int tenantId, string role, bool throwIfNotFound = false);
    Task<ApiToken> Add(int tenantId, string role, string name, TimeSpan? lifetime = null);

    Task InvalidateAll(int tenantId);

    Task ShortenTenantTokenExpiryToGrace(int tenantId, DateTime graceExpiry);
}
