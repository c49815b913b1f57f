/*
 * Issues HMAC-SHA512 JWTs signed with one configured shared secret and manages stored API tokens.
 * GenerateAccessToken loads a stored token row with its tenant, runs ValidateApiToken on it, and
 * only on success mints a JWT carrying the tenant's identifier, GUID and the row's role.
 * GetOrCreateExternal reuses a tenant's external-role token while it passes the same validation,
 * and otherwise adds a new one. GetInfo projects a token row to TokenInfo or throws
 * NotFoundException.
 */
using Torlatro.Ingestion.Core.Infrastructure;
using Torlatro.Ingestion.Core.Model.Meta;
using Torlatro.Ingestion.Core.Model.Token;
using Torlatro.Ingestion.Core.Repositories;
using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Torlatro.Ingestion.Shared;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Shared.Exceptions;
using Torlatro.Ingestion.Shared.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace Torlatro.Ingestion.Core.Authentication;

public sealed class TokenService : ITokenService
{
    /// <summary>
    /// Issuer, secret and default lifetime, captured once from IOptions.Value at construction.
    /// </summary>
    private readonly AuthenticationSettings _authenticationSettings;
    private readonly ITimeService _timeService;
    private readonly IApiTokenRepository _apiTokenRepository;
    /// <summary>
    /// Used directly for ApiTokens queries, while the repository handles the external-token lookup
    /// and insert.
    /// </summary>
    private readonly IngestionGlobalContext _db;

    public TokenService(IOptions<AuthenticationSettings> authenticationSettings, ITimeService timeService, IngestionGlobalContext db, IApiTokenRepository apiTokenRepository)
    {
        _timeService = timeService;
        _db = db;
        _apiTokenRepository = apiTokenRepository;
        _authenticationSettings = authenticationSettings.Value;
    }

    /// <summary>
    /// Exact match on the stored token string; Include loads the tenant, which is needed to build
    /// the claims.
    /// </summary>
    public async Task<AuthResult> GenerateAccessToken(string refreshToken)
    {
        var query = await _db.ApiTokens
            .Include(x => x.Tenant)
            .FirstOrDefaultAsync(x => x.Token == refreshToken);

        var validateResult = ValidateApiToken(query);
        // The tenant is only read after validation succeeded, which rules out a null row.
        return !validateResult.Success ? validateResult : GenerateToken(ToTenantId(query.Tenant), query.Role);
    }

    public AuthResult GenerateToken(TenantId tenant, string role, TimeSpan? expiration = null, params KeyValuePair<string, string>[] parameters)
    {
        var secret = SecurityUtils.GenerateSecretByte(_authenticationSettings.Secret);
        // Expiry is now plus the lifetime, e.g. now 12:00 with a 1 hour lifetime gives an exp of
        // 13:00.
        expiration ??= _authenticationSettings.DefaultTokenExpiration;

        // Any holder of the same secret can both verify and forge these tokens, because the key is
        // symmetric.
        var descriptor = new SecurityTokenDescriptor
        {
            Issuer = _authenticationSettings.Issuer,
            Subject = new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.Name, tenant.Ident),
                new Claim(ClaimTypes.NameIdentifier, tenant.Guid.ToString()),
                new Claim(ClaimTypes.Role, role)
            }),
            SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(secret), SecurityAlgorithms.HmacSha512),
            Expires = _timeService.GetUtcNow().Add(expiration.Value)
        };

        // Disabling default times keeps the handler from adding its own iat, nbf or default exp,
        // so only the explicit Expires is written.
        var handler = new JwtSecurityTokenHandler { SetDefaultTimesOnTokenCreation = false };
        var token = handler.CreateToken(descriptor);

        return new AuthResult
        {
            Success = true,
            Token = handler.WriteToken(token)
        };
    }

    /// <summary>
    /// Same signing as GenerateToken, but the token carries only the admin role claim and no tenant
    /// name or identifier.
    /// </summary>
    public AuthResult GenerateAdminToken(TimeSpan? expiration = null)
    {
        var secret = SecurityUtils.GenerateSecretByte(_authenticationSettings.Secret);

        expiration ??= _authenticationSettings.DefaultTokenExpiration;

        var descriptor = new SecurityTokenDescriptor
        {
            Issuer = _authenticationSettings.Issuer,
            Subject = new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.Role, AuthorizationRole.Admin)
            }),
            SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(secret), SecurityAlgorithms.HmacSha512),
            Expires = _timeService.GetUtcNow().Add(expiration.Value)
        };

        var handler = new JwtSecurityTokenHandler { SetDefaultTimesOnTokenCreation = false };
        var token = handler.CreateToken(descriptor);

        return new AuthResult
        {
            Success = true,
            Token = handler.WriteToken(token)
        };
    }

    /// <summary>
    /// Null gives "Invalid token". The later checks overwrite the message, so a row that is both
    /// revoked and expired reports the expiry.
    /// </summary>
    private AuthResult ValidateApiToken(ApiToken? token)
    {
        var now = _timeService.GetUtcNow();

        if (token == null)
        {
            return new AuthResult
            {
                Success = false,
                Message = "Invalid token"
            };
        }
        
        string? invalidity = null;

        if(token.IsRevoked)
            invalidity = "Token has been revoked";

        // An Added time later than now marks a token as not yet valid.
        if(token.Added > now)
            invalidity = $"Token is valid from {token.Added:yyyy-MM-dd HH:mm:ss}";

        // Strict comparison: a token whose Expiration equals now still passes.
        if(token.Expiration < now)
            invalidity = $"Token is expired from {token.Expiration:yyyy-MM-dd HH:mm:ss}";

        return invalidity != null
            ? new AuthResult { Success = false, Message = invalidity }
            : new AuthResult { Success = true };
    }

    /// <summary>
    /// A missing, revoked, not-yet-valid or expired external token leads to a new row. The old row
    /// is not changed here.
    /// </summary>
    public async Task<string> GetOrCreateExternal(int tenantId)
    {
        var access = await _apiTokenRepository.Get(tenantId, AuthorizationRole.External, false);

        return ValidateApiToken(access).Success
            ? access.Token
            : (await _apiTokenRepository.Add(tenantId, AuthorizationRole.External, "External tenant token")).Token;
    }

    /// <summary>
    /// A single projected query; reading x.Tenant.Identifier makes the query pull in the tenant
    /// without Include.
    /// </summary>
    public async Task<TokenInfo> GetInfo(string token)
        => await _db.ApiTokens
            .Where(x => x.Token == token)
            .Select(x => new TokenInfo()
            {
                Token = x.Token,
                Role = x.Role,
                Name = x.Name,
                Tenant = x.Tenant.Identifier,
                IsRevoked = x.IsRevoked,
                Added = x.Added,
                Expiration = x.Expiration
            })
            .FirstOrDefaultAsync() ?? throw new NotFoundException("API token not found");

    private static TenantId ToTenantId(Tenant tenant) => new(tenant.Uuid, tenant.Identifier);
}

/// <summary>
/// A flattened view of an ApiToken row, with the tenant identifier in place of the tenant entity.
/// </summary>
public sealed record TokenInfo
{
    public required string Token { get; set; }
    public required string Role { get; set; }
    public required string Tenant { get; set; }
    public string? Name { get; set; }
    public bool IsRevoked { get; set; }
    public DateTime Added { get; set; }
    public DateTime Expiration { get; set; }
}
