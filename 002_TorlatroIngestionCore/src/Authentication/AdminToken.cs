/*
 * Turns a raw admin token into a Base64 SHA-256 digest and declares records for a newly issued
 * token and for listing stored ones.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Torlatro.Ingestion.Core.Authentication;

public static class AdminTokenHasher
{
    /// <summary>Unsalted and deterministic, so the same token always yields the same hash.</summary>
    public static string Hash(string rawToken)
        => System.Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(rawToken)));
}

/// <summary>
/// Only this record carries the raw token; AdminTokenVm has no token field.
/// </summary>
public sealed record AdminTokenCreatedVm(int AdminTokenId, string Token, DateTime ExpiresAt);

public sealed record AdminTokenVm(
    int AdminTokenId,
    string Name,
    DateTime Created,
    DateTime Expires,
    DateTime? Revoked,
    DateTime? LastUsed,
    string Description);
