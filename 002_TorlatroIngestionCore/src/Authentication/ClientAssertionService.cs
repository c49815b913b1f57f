using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Shared.Enums;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Torlatro.Ingestion.Core.Authentication;

/// <summary>
/// Service-to-service exchange of a client assertion for a tenant token — the OAuth2
/// <c>private_key_jwt</c> style grant. A tenant-made assertion is verified against the tenant's
/// public enrollment JWK set and, on success, a tenant token is minted.
/// </summary>
public sealed class ClientAssertionService : IClientAssertionService
{
    /// <summary>
    /// Public so callers can check the client_assertion_type value against it.
    /// </summary>
    public const string AssertionType = "urn:ietf:params:oauth:client-assertion-type:jwt-bearer";

    // Bounds tenant↔cloud clock drift.
    private static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(2);

    private readonly ITenantRepository _tenantRepository;
    private readonly ITokenService _tokenService;
    private readonly ICloudTokenSigner _cloudTokenSigner;
    private readonly IAuthMetricsRecorder _authMetricsRecorder;
    private readonly ILogger<ClientAssertionService> _logger;

    public ClientAssertionService(
        ITenantRepository tenantRepository,
        ITokenService tokenService,
        ICloudTokenSigner cloudTokenSigner,
        IAuthMetricsRecorder authMetricsRecorder,
        ILogger<ClientAssertionService> logger)
    {
        _tenantRepository = tenantRepository;
        _tokenService = tokenService;
        _cloudTokenSigner = cloudTokenSigner;
        _authMetricsRecorder = authMetricsRecorder;
        _logger = logger;
    }

    public async Task<AuthResult> ExchangeAssertion(string clientAssertion)
    {
        if (string.IsNullOrWhiteSpace(clientAssertion))
        {
            // A placeholder issuer is logged because no token was read.
            return Fail("(none)", "missing_token");
        }

        // The unverified issuer is only a lookup key here; the signature check below is what
        // actually authenticates the caller.
        JsonWebToken unverified;
        try
        {
            // Parsing reads header and payload without checking the signature, so any parse error
            // is reported as malformed.
            unverified = new JsonWebToken(clientAssertion);
        }
        catch (Exception)
        {
            return Fail("(unparseable)", "malformed");
        }

        var issuer = unverified.Issuer;

        // The issuer must be the tenant URN prefix plus a GUID, e.g. "urn:torlatro:tenant:" + a
        // GUID, and sub must equal iss exactly; both are checked again only by the signature
        // validation below.
        if (!issuer.StartsWith("urn:torlatro:tenant:", StringComparison.Ordinal)
            || !Guid.TryParse(issuer["urn:torlatro:tenant:".Length..], out var tenantGuid)
            || unverified.Subject != issuer)
        {
            return Fail(issuer, "bad_issuer");
        }

        var tenant = await _tenantRepository.FindByGuid(tenantGuid);
        if (tenant == null)
        {
            return Fail(issuer, "tenant_unknown");
        }

        // A suspended tenant may not mint new tokens in exchange for an assertion.
        if (tenant.TenantStateId != TenantStateEnum.Active.Value)
        {
            return Fail(issuer, "tenant_inactive", tenant.Identifier);
        }

        // An unenrolled tenant has no key set to verify against — the handshake cannot complete.
        if (tenant.JwkSet == null)
        {
            return Fail(issuer, "tenant_not_enrolled", tenant.Identifier);
        }

        // Parse throws BadRequestException on a stored set that no longer validates; that
        // exception is not turned into a Fail result.
        var keys = JwkSetValidator.Parse(tenant.JwkSet);
        // The assertion's audience must be this cloud's instance issuer, so an assertion made for
        // another instance is rejected.
        var validation = await JwksTokenValidator.Validate(
            clientAssertion, issuer, _cloudTokenSigner.GetIssuer(), keys, ClockSkew);

        if (!validation.IsValid)
        {
            // Exception may be null or an unlisted type; both map to "malformed".
            return Fail(issuer, MapReason(validation.Exception));
        }

        // A tenant token for the verified tenant.
        return _tokenService.GenerateToken(new TenantId(tenant.Uuid, tenant.Identifier), "tenant");
    }

    /// <summary>
    /// Every rejection is both counted and logged with the same bounded reason string, which is
    /// also returned to the caller.
    /// </summary>
    private AuthResult Fail(string issuer, string reason, string tenantIdentifier = null)
    {
        _authMetricsRecorder.ClientAssertionRejected(reason);
        _logger.LogWarning(
            "Client assertion rejected for {Issuer} ({Tenant}): {Reason}",
            issuer, tenantIdentifier ?? "unresolved", reason);
        return new AuthResult { Success = false, Message = reason };
    }

    /// <summary>
    /// Collapses an assertion-validation failure to a stable, bounded reason — never the raw,
    /// unbounded exception text.
    /// </summary>
    private static string MapReason(Exception exception) => exception switch
    {
        SecurityTokenExpiredException => "expired",
        SecurityTokenNotYetValidException => "not_yet_valid",
        SecurityTokenInvalidAudienceException => "bad_audience",
        SecurityTokenInvalidIssuerException => "bad_issuer",
        SecurityTokenSignatureKeyNotFoundException => "unknown_kid",
        SecurityTokenInvalidSignatureException => "bad_signature",
        _ => "malformed"
    };
}
