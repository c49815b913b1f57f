using System.Text.Json;
using Torlatro.Ingestion.Shared.Exceptions;

namespace Torlatro.Ingestion.Core.Authentication;

/// <summary>
/// Parses and validates a tenant's public JWK set, so a malformed or oversized key set is
/// rejected with a bad request.
/// </summary>
public static class JwkSetValidator
{
    /// <summary>
    /// Upper bound on the number of keys in a tenant's JWK set.
    /// </summary>
    public const int MaxKeys = 3;

    public static IReadOnlyList<PublicJwkVm> Parse(string json)
    {
        List<PublicJwkVm> keys;
        try
        {
            // Deserializing a literal "null" returns null rather than throwing; the null check
            // below covers it. A null json string throws ArgumentNullException, which is not
            // caught here.
            keys = JsonSerializer.Deserialize<List<PublicJwkVm>>(json);
        }
        catch (JsonException)
        {
            throw new BadRequestException("JWK set is not a valid JSON array of JWKs");
        }

        if (keys == null || keys.Count == 0)
        {
            throw new BadRequestException("JWK set must contain at least one key");
        }

        // At most three keys, which leaves room for overlapping keys during rotation.
        if (keys.Count > MaxKeys)
        {
            throw new BadRequestException($"JWK set must contain at most {MaxKeys} keys");
        }

        foreach (var key in keys)
        {
            // Comparisons are exact and case-sensitive, so "ec" or "p-256" is rejected.
            if (key.Kty != "EC" || key.Crv != "P-256" || key.Alg != "ES256")
            {
                throw new BadRequestException("Every JWK must be an EC P-256 key with alg ES256");
            }

            if (string.IsNullOrEmpty(key.Kid) || string.IsNullOrEmpty(key.X) || string.IsNullOrEmpty(key.Y))
            {
                throw new BadRequestException("Every JWK must carry non-empty kid, x and y");
            }
        }

        // Kids must be unique because the validator picks the verification key by the token's kid;
        // the comparison is ordinal.
        if (keys.Select(x => x.Kid).Distinct().Count() != keys.Count)
        {
            throw new BadRequestException("JWK set contains duplicate kids");
        }

        return keys;
    }
}
