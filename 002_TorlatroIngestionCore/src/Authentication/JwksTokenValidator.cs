using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Torlatro.Ingestion.Core.Authentication;

/// <summary>
/// Verifies ES256-signed JWTs against a tenant's enrollment JWK set.
/// </summary>
public static class JwksTokenValidator
{
    /// <summary>
    /// Selects the candidate key by the token's own <c>kid</c>, verifies the ES256 signature, the
    /// issuer and audience, and the bounded <paramref name="clockSkew"/> on <c>exp</c>/<c>nbf</c>.
    /// </summary>
    public static async Task<TokenValidationResult> Validate(
        string token, string issuer, string audience, IEnumerable<PublicJwkVm> jwks, TimeSpan clockSkew)
    {
        // Only the JWK members are copied; the key material itself is not checked until a
        // signature is verified.
        var signingKeys = jwks
            .Select(x => new JsonWebKey { Kty = x.Kty, Crv = x.Crv, X = x.X, Y = x.Y, Kid = x.Kid, Use = x.Use, Alg = x.Alg })
            .ToList<SecurityKey>();

        // Issuer and audience are matched exactly, with no alternates accepted.
        var parameters = new TokenValidationParameters
        {
            ValidateIssuerSigningKey = true,
            IssuerSigningKeys = signingKeys,
            ValidateIssuer = true,
            ValidIssuer = issuer,
            ValidateAudience = true,
            ValidAudience = audience,
            ValidateLifetime = true,
            RequireExpirationTime = true,
            // Only ES256 is accepted against the tenant's public JWK set.
            ValidAlgorithms = new[] { SecurityAlgorithms.EcdsaSha256 },
            ClockSkew = clockSkew
        };

        var handler = new JsonWebTokenHandler();
        // Failures come back in the result's IsValid and Exception rather than as thrown
        // exceptions.
        return await handler.ValidateTokenAsync(token, parameters);
    }
}
