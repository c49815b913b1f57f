using System.Security.Cryptography;
using Torlatro.Ingestion.Core.Services.Configuration;
using Torlatro.Ingestion.Shared.Environment;
using Torlatro.Ingestion.Shared.Exceptions;
using Torlatro.Ingestion.Shared.Services;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Torlatro.Ingestion.Core.Authentication;

/// <summary>
/// Mints the JWT the cloud sends *to* a tenant's webhook — an ES256 token the cloud signs with
/// its signing key (<see cref="ISigningKeyService"/>).
/// <para>
/// Claims: <c>iss</c> = the cloud issuer URN, <c>aud</c> = the target tenant's URN, plus
/// <c>sub</c>/<c>tenant_id</c>/<c>tenant_ident</c>/<c>jti</c>; 60s TTL; <c>kid</c> = the active
/// signing key's id. Callers pinned to the legacy issuer get the configured legacy issuer
/// (<see cref="MigrationEnvConfiguration"/>) as <c>iss</c> when one is set.
/// </para>
/// </summary>
public sealed class CloudTokenSigner : ICloudTokenSigner
{
    public const string CloudIssuerUrnPrefix = "urn:torlatro:ingestion-cloud";

    // Principal the cloud presents as subject on its calls to a tenant.
    public const string ServicePrincipalUrn = "urn:torlatro:ingestion-cloud:service";

    public const string TenantAudiencePrefix = "urn:torlatro:tenant:";

    private static readonly TimeSpan TokenLifetime = TimeSpan.FromSeconds(60);

    private readonly ISigningKeyService _signingKeyService;
    private readonly ITimeService _time;
    private readonly IEnvConfigurationProvider _envConfigurationProvider;

    public CloudTokenSigner(ISigningKeyService signingKeyService, ITimeService time, IEnvConfigurationProvider envConfigurationProvider)
    {
        _signingKeyService = signingKeyService;
        _time = time;
        _envConfigurationProvider = envConfigurationProvider;
    }

    /// <summary>
    /// Throws InvalidOperationException when the instance name is missing or blank; the name is
    /// trimmed, e.g. " eu1 " gives "urn:torlatro:ingestion-cloud:eu1".
    /// </summary>
    public string GetIssuer()
    {
        string identity = null;
        try
        {
            identity = _envConfigurationProvider.Get<InstanceEnvConfiguration>().Name;
        }
        catch (NotFoundException)
        {
            // Fail fast below with an actionable message instead of minting garbage.
        }

        if (string.IsNullOrWhiteSpace(identity))
        {
            throw new InvalidOperationException(
                "'di.config.instance.Name' is not configured; cannot build the cloud issuer");
        }

        return $"{CloudIssuerUrnPrefix}:{identity.Trim()}";
    }

    // Pinned callers emit the configured legacy issuer as `iss`, falling back to the instance
    // issuer when none is configured.
    public string GetWebhookIssuer(bool pinnedToLegacyIssuer) =>
        pinnedToLegacyIssuer ? GetLegacyCloudIssuer() ?? GetIssuer() : GetIssuer();

    /// <summary>
    /// Returns null for an absent, empty or whitespace value so callers can fall back with ??.
    /// </summary>
    private string GetLegacyCloudIssuer()
    {
        try
        {
            var configured = _envConfigurationProvider.Get<MigrationEnvConfiguration>().LegacyCloudIssuer;
            return string.IsNullOrWhiteSpace(configured) ? null : configured.Trim();
        }
        catch (NotFoundException)
        {
            // Not configured — the instance URN is the issuer.
            return null;
        }
    }

    public async Task<string> MintWebhookToken(Guid tenantUuid, string tenantIdent, bool pinnedToLegacyIssuer = false)
    {
        // Single-mint convenience path: the minter (and its ECDsa copy) is disposed the moment the
        // token is signed. Batch callers hold one minter instead.
        using var minter = await CreateWebhookTokenMinter();
        return minter.Mint(tenantUuid, tenantIdent, pinnedToLegacyIssuer);
    }

    public async Task<IWebhookTokenMinter> CreateWebhookTokenMinter()
    {
        // The ECDsa handed back is owned from here on and must be disposed on every path.
        var (signingKey, ecdsa) = await _signingKeyService.GetSigningKey();
        try
        {
            // GetIssuer can throw; the catch below then disposes the ECDsa, since no minter exists
            // to own it.
            return new WebhookTokenMinter(signingKey.Kid, ecdsa, GetIssuer(), GetLegacyCloudIssuer(), _time);
        }
        catch (Exception)
        {
            ecdsa.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Holds one resolved signing key for many <c>Mint</c> calls; owns its <see cref="ECDsa"/>.
    /// </summary>
    private sealed class WebhookTokenMinter : IWebhookTokenMinter
    {
        private readonly ECDsa _ecdsa;
        private readonly SigningCredentials _credentials;
        private readonly string _issuer;
        private readonly string _legacyIssuer;
        private readonly ITimeService _time;

        /// <summary>
        /// Both issuers are resolved once here, so configuration changes do not reach an existing
        /// minter.
        /// </summary>
        public WebhookTokenMinter(string kid, ECDsa ecdsa, string issuer, string legacyIssuer, ITimeService time)
        {
            _ecdsa = ecdsa;
            _issuer = issuer;
            _legacyIssuer = legacyIssuer;
            _time = time;
            // The kid goes into the token header, letting the tenant pick the matching public key.
            var ecdsaKey = new ECDsaSecurityKey(ecdsa) { KeyId = kid };
            _credentials = new SigningCredentials(ecdsaKey, SecurityAlgorithms.EcdsaSha256)
            {
                // Signature providers are not cached, so each signing call gets a fresh one.
                CryptoProviderFactory = new CryptoProviderFactory { CacheSignatureProviders = false }
            };
        }

        public string Mint(Guid tenantUuid, string tenantIdent, bool pinnedToLegacyIssuer = false)
        {
            // iat, nbf and exp all derive from one reading, so the token is valid for exactly 60
            // seconds from now.
            var now = _time.GetUtcNow();

            var descriptor = new SecurityTokenDescriptor
            {
                Issuer = pinnedToLegacyIssuer ? _legacyIssuer ?? _issuer : _issuer,
                Audience = TenantAudiencePrefix + tenantUuid.ToString(),
                IssuedAt = now,
                NotBefore = now,
                Expires = now.Add(TokenLifetime),
                SigningCredentials = _credentials,
                Claims = new Dictionary<string, object>
                {
                    ["sub"] = ServicePrincipalUrn,
                    ["jti"] = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(16)),
                    ["tenant_id"] = tenantUuid.ToString(),
                    ["tenant_ident"] = tenantIdent
                }
            };

            var handler = new JsonWebTokenHandler();
            return handler.CreateToken(descriptor);
        }

        /// <summary>
        /// Disposing the minter disposes the ECDsa, so no Mint call may follow.
        /// </summary>
        public void Dispose() => _ecdsa.Dispose();
    }
}
