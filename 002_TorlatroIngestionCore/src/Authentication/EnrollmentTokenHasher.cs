using System.Security.Cryptography;
using System.Text;

namespace Torlatro.Ingestion.Core.Authentication;

/// <summary>
/// Hashing + constant-time comparison for the single-use enrollment token. Only the token's
/// SHA256 (base64) is meant to be stored.
/// </summary>
public static class EnrollmentTokenHasher
{
    private const int TokenBytes = 32;

    /// <summary>
    /// A null value throws from Encoding.GetBytes; the result is always 44 base64 characters.
    /// </summary>
    public static string Hash(string value)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Compares two base64-encoded SHA256 hashes in constant time, so the redeem path never
    /// branches per-character on the stored value.
    /// </summary>
    public static bool FixedTimeEquals(string hashA, string hashB)
    {
        // Null on either side compares unequal rather than throwing.
        if (hashA == null || hashB == null)
        {
            return false;
        }

        // Undecodable base64 compares unequal; the two hashes are compared as decoded bytes, not
        // as strings.
        if (!TryDecode(hashA, out var a) || !TryDecode(hashB, out var b))
        {
            return false;
        }

        // Arrays of different length return false without comparing contents.
        return CryptographicOperations.FixedTimeEquals(a, b);
    }

    /// <summary>
    /// Generates the raw single-use enrollment token: 32 random bytes, base64url-encoded (43 chars,
    /// URL- and JSON-safe). Only its SHA256 (<see cref="Hash"/>) is meant to be stored.
    /// </summary>
    public static string Generate()
    {
        // Same 32-byte base64url scheme as admin tokens: 43 characters, no padding.
        return Convert.ToBase64String(RandomNumberGenerator.GetBytes(TokenBytes))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private static bool TryDecode(string value, out byte[] bytes)
    {
        try
        {
            bytes = Convert.FromBase64String(value);
            return true;
        }
        catch (FormatException)
        {
            bytes = Array.Empty<byte>();
            return false;
        }
    }
}
