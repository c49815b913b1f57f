/*
 * Issues, lists and revokes admin tokens through the repository, taking every timestamp from the
 * time service. Create works out the expiry, builds a random token, and stores it with name,
 * creation time and description. The caller gets the new id, raw token and expiry back. List maps
 * each stored row to a view model, and Revoke passes the current UTC time to the repository.
 */
using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Torlatro.Ingestion.Shared.Services;

namespace Torlatro.Ingestion.Core.Authentication;

public sealed class AdminTokenService : IAdminTokenService
{
    private const int DefaultExpirationDays = 90;
    private const int TokenBytes = 32;

    private readonly IAdminTokenRepository _repository;
    private readonly ITimeService _timeService;

    public AdminTokenService(IAdminTokenRepository repository, ITimeService timeService)
    {
        _repository = repository;
        _timeService = timeService;
    }

    public async Task<AdminTokenCreatedVm> Create(string name, int? expiresInDays, string description)
    {
        var now = _timeService.GetUtcNow();
        // A null, zero or negative expiresInDays falls back to the 90-day default, e.g. null gives
        // now + 90 days while 30 gives now + 30 days.
        var days = expiresInDays is > 0 ? expiresInDays.Value : DefaultExpirationDays;
        var expires = now.AddDays(days);

        // The raw token is generated here, returned once and never persisted — only its hash is stored
        var rawToken = GenerateToken();
        var token = await _repository.Add(AdminTokenHasher.Hash(rawToken), name, now, expires, description);

        return new AdminTokenCreatedVm(token.AdminTokenId, rawToken, expires);
    }

    public async Task<IReadOnlyList<AdminTokenVm>> List()
    {
        var tokens = await _repository.GetAll();

        return tokens
            .Select(x => new AdminTokenVm(x.AdminTokenId, x.Name, x.Created, x.Expires, x.Revoked, x.LastUsed, x.Description))
            .ToList();
    }

    public Task<bool> Revoke(int adminTokenId)
    {
        return _repository.Revoke(adminTokenId, _timeService.GetUtcNow());
    }

    // 32 random bytes, base64url-encoded — 43 characters of URL-safe token material.
    private static string GenerateToken()
    {
        return Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(TokenBytes))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }
}
