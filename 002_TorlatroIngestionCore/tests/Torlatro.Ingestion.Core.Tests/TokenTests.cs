/*
 * Tests token issuance and the client-assertion exchange with real cryptography. TokenService
 * signs HMAC-SHA512 JWTs, which ValidateIssued checks with the shared secret.
 * ClientAssertionService accepts an ES256 assertion signed by a tenant key enrolled as a JWK set,
 * and in exchange issues one of those tokens. The helpers enroll the public half of a freshly
 * created P-256 key on a tenant. Assertion signs with the private half and changes the issuer,
 * audience, expiry or subject one at a time, so that each rejection reason is reached.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Torlatro.Ingestion.Core.Authentication;
using Torlatro.Ingestion.Core.Infrastructure;
using Torlatro.Ingestion.Core.Model.Meta;
using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Torlatro.Ingestion.Shared;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Exceptions;
using Torlatro.Ingestion.Shared.Services;

namespace Torlatro.Ingestion.Core.Tests;

public class TokenTests
{
    /// <summary>
    /// The audience a valid assertion names. The fake ICloudTokenSigner reports it as the cloud's
    /// issuer, so an assertion addressed to any other value fails with bad_audience.
    /// </summary>
    private const string CloudIssuer = "urn:torlatro:ingestion-cloud:eu1";
    /// <summary>
    /// Issuer and secret of the issued tokens. ValidateIssued repeats both as literals, so changing
    /// one here without the other makes every issued-token check throw.
    /// </summary>
    private static readonly AuthenticationSettings Settings = new() { Issuer = "ingestion-cloud", Secret = "token-secret" };

    [Fact]
    public void TokenService_IssuesAnHmacJwtCarryingTheTenantAndRole()
    {
        var tenant = new TenantId(Guid.NewGuid(), "acme");

        var result = NewTokenService().GenerateToken(tenant, "tenant");

        // ValidateIssued throws when the signature, issuer, algorithm or lifetime does not check
        // out, so returning at all already proves the HMAC-SHA512 signature.
        var principal = ValidateIssued(result.Token, out var token);
        Assert.True(result.Success);
        Assert.Equal("acme", principal.FindFirst(ClaimTypes.Name)?.Value);
        Assert.Equal(tenant.Guid.ToString(), principal.FindFirst(ClaimTypes.NameIdentifier)?.Value);
        Assert.Equal("tenant", principal.FindFirst(ClaimTypes.Role)?.Value);
        // The expiry must fall between four and five minutes from now; the minute of slack covers
        // the time spent between issuing and this check.
        Assert.InRange(token.ValidTo - DateTime.UtcNow, TimeSpan.FromMinutes(4), TimeSpan.FromMinutes(5));
    }

    /// <summary>
    /// Each row breaks one rule: text that is not JSON, an empty array, four keys in one set, a key
    /// type other than EC, an empty kid, and the same kid used twice.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("[]")]
    [InlineData("""[{"kty":"EC","crv":"P-256","alg":"ES256","kid":"1","x":"a","y":"b"},{"kty":"EC","crv":"P-256","alg":"ES256","kid":"2","x":"a","y":"b"},{"kty":"EC","crv":"P-256","alg":"ES256","kid":"3","x":"a","y":"b"},{"kty":"EC","crv":"P-256","alg":"ES256","kid":"4","x":"a","y":"b"}]""")]
    [InlineData("""[{"kty":"RSA","crv":"P-256","alg":"ES256","kid":"1","x":"a","y":"b"}]""")]
    [InlineData("""[{"kty":"EC","crv":"P-256","alg":"ES256","kid":"","x":"a","y":"b"}]""")]
    [InlineData("""[{"kty":"EC","crv":"P-256","alg":"ES256","kid":"1","x":"a","y":"b"},{"kty":"EC","crv":"P-256","alg":"ES256","kid":"1","x":"c","y":"d"}]""")]
    public void JwkSetValidator_RejectsMalformedSets(string json)
    {
        Assert.Throws<BadRequestException>(() => JwkSetValidator.Parse(json));
    }

    [Fact]
    public async Task ClientAssertion_SignedWithAnEnrolledKey_IsExchangedForATenantToken()
    {
        // A fresh P-256 key per test. Its public half is enrolled under kid k1, and the private
        // half signs the assertions.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var tenant = EnrolledTenant(JwkSet(Jwk("k1", key)));

        var result = await NewAssertionService(tenant).ExchangeAssertion(Assertion(tenant.Uuid, key, "k1"));

        // The message is passed as the failure text, so a refused exchange shows its reason.
        Assert.True(result.Success, result.Message);
        var issued = ValidateIssued(result.Token, out _);
        Assert.Equal("acme", issued.FindFirst(ClaimTypes.Name)?.Value);
        Assert.Equal("tenant", issued.FindFirst(ClaimTypes.Role)?.Value);
    }

    [Fact]
    public async Task ClientAssertion_IsRejectedWithItsReason()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Same curve but never enrolled, so its signature under the enrolled kid k1 cannot verify.
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var tenant = EnrolledTenant(JwkSet(Jwk("k1", key)));
        var service = NewAssertionService(tenant);

        // Each call differs from a valid assertion in one way only, so only the named reason can
        // apply.
        Assert.Equal("malformed", (await service.ExchangeAssertion("not-a-jwt")).Message);
        // A random Guid never equals tenant.Uuid, so the fake FindByGuid returns null.
        Assert.Equal("tenant_unknown", (await service.ExchangeAssertion(Assertion(Guid.NewGuid(), key, "k1"))).Message);
        Assert.Equal("bad_signature", (await service.ExchangeAssertion(Assertion(tenant.Uuid, otherKey, "k1"))).Message);
        Assert.Equal("bad_audience", (await service.ExchangeAssertion(Assertion(tenant.Uuid, key, "k1", audience: "urn:torlatro:ingestion-cloud:us1"))).Message);
        Assert.Equal("expired", (await service.ExchangeAssertion(Assertion(tenant.Uuid, key, "k1", expires: DateTime.UtcNow.AddMinutes(-5)))).Message);
        Assert.Equal("bad_issuer", (await service.ExchangeAssertion(Assertion(tenant.Uuid, key, "k1", subject: "someone"))).Message);

        // Done last because it changes the very tenant object the fake repository returns; every
        // earlier check needs it active.
        tenant.TenantStateId = TenantStateEnum.Inactive.Value;
        Assert.Equal("tenant_inactive", (await service.ExchangeAssertion(Assertion(tenant.Uuid, key, "k1"))).Message);
    }

    /// <summary>
    /// Audience is not checked, and only HmacSha512 is accepted. The key comes from
    /// SecurityUtils.GenerateSecretByte over the same secret as Settings.
    /// </summary>
    private static ClaimsPrincipal ValidateIssued(string token, out SecurityToken validated) =>
        new JwtSecurityTokenHandler().ValidateToken(token, new TokenValidationParameters
        {
            ValidIssuer = "ingestion-cloud",
            ValidateAudience = false,
            IssuerSigningKey = new SymmetricSecurityKey(SecurityUtils.GenerateSecretByte("token-secret")),
            ValidAlgorithms = [SecurityAlgorithms.HmacSha512]
        }, out validated);

    private static TokenService NewTokenService()
    {
        // The context is only needed for refresh-token lookups; no connection is opened here.
        var db = new IngestionGlobalContext(new DbContextOptionsBuilder<IngestionGlobalContext>()
            .UseSqlServer("Server=127.0.0.1;Database=unused").Options);
        return new TokenService(Options.Create(Settings), new TimeService(), db, null!);
    }

    /// <summary>
    /// FindByGuid answers with the tenant only for its own Uuid and with null otherwise. GetIssuer
    /// always returns CloudIssuer. Metrics and logging do nothing.
    /// </summary>
    private static ClientAssertionService NewAssertionService(Tenant tenant) =>
        new(
            Fake<ITenantRepository>.Of(("FindByGuid", args => Task.FromResult((Guid)args[0]! == tenant.Uuid ? tenant : null))),
            NewTokenService(),
            Fake<ICloudTokenSigner>.Of(("GetIssuer", _ => CloudIssuer)),
            new NoOpAuthMetricsRecorder(),
            NullLogger<ClientAssertionService>.Instance);

    /// <summary>
    /// The Identifier is what the issued token carries as its Name claim, as the exchange test
    /// checks.
    /// </summary>
    private static Tenant EnrolledTenant(string jwkSet) => new()
    {
        TenantId = 1,
        Uuid = Guid.NewGuid(),
        Identifier = "acme",
        TenantStateId = TenantStateEnum.Active.Value,
        JwkSet = jwkSet
    };

    /// <summary>
    /// The issuer is urn:torlatro:tenant:&lt;uuid&gt;, and the subject defaults to the issuer. The
    /// token is valid from two minutes before expiry up to expiry. By default expiry is now plus
    /// one minute, so nbf is one minute ago. With expires set to five minutes ago, the window runs
    /// from seven to five minutes ago and the token is already expired.
    /// </summary>
    private static string Assertion(Guid tenantUuid, ECDsa key, string kid,
        string audience = CloudIssuer, DateTime? expires = null, string? subject = null)
    {
        var issuer = $"urn:torlatro:tenant:{tenantUuid}";
        var expiry = expires ?? DateTime.UtcNow.AddMinutes(1);
        return new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = issuer,
            Audience = audience,
            Claims = new Dictionary<string, object> { ["sub"] = subject ?? issuer },
            IssuedAt = expiry.AddMinutes(-2),
            NotBefore = expiry.AddMinutes(-2),
            Expires = expiry,
            SigningCredentials = new SigningCredentials(new ECDsaSecurityKey(key) { KeyId = kid }, SecurityAlgorithms.EcdsaSha256)
        });
    }

    private static PublicJwkVm Jwk(string kid, ECDsa key)
    {
        // ExportParameters(false) leaves out the private scalar, so only the public point Q
        // reaches the JWK.
        var q = key.ExportParameters(false).Q;
        // The X and Y coordinates are base64url-encoded, the form EC JWKs carry them in.
        return new PublicJwkVm("EC", "P-256", Base64UrlEncoder.Encode(q.X), Base64UrlEncoder.Encode(q.Y), kid, "sig", "ES256");
    }

    /// <summary>
    /// A bare JSON array of keys, the same shape the malformed-set cases feed to
    /// JwkSetValidator.Parse.
    /// </summary>
    private static string JwkSet(params PublicJwkVm[] keys) => JsonSerializer.Serialize(keys);
}
