using Torlatro.Ingestion.Shared;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Authentication;

public interface ITokenService
{
    /// <summary>
    /// Refreshes a stored API token into a fresh JWT issued in the token's role.
    /// </summary>
    Task<AuthResult> GenerateAccessToken(string refreshToken);
    /// <summary>
    /// The parameters argument is accepted, but GenerateToken does not add it to the token's
    /// claims.
    /// </summary>
    AuthResult GenerateToken(TenantId tenant, string role, TimeSpan? expiration = null, params KeyValuePair<string, string>[] parameters);
    Task<string> GetOrCreateExternal(int tenantId);
    Task<TokenInfo> GetInfo(string token); 
}
