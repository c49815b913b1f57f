using System.Text.Json.Serialization;

namespace Torlatro.Ingestion.Core.Authentication;

/// <summary>
/// A public JSON Web Key as it appears in a tenant's enrollment JWK set (RFC 7517). The fields
/// mirror the JWK member names one-to-one.
/// </summary>
public sealed record PublicJwkVm(
    [property: JsonPropertyName("kty")] string Kty,
    [property: JsonPropertyName("crv")] string Crv,
    [property: JsonPropertyName("x")] string X,
    [property: JsonPropertyName("y")] string Y,
    [property: JsonPropertyName("kid")] string Kid,
    [property: JsonPropertyName("use")] string Use,
    [property: JsonPropertyName("alg")] string Alg);
