using System.Security.Cryptography;
using System.Text;

namespace Torlatro.Ingestion.Core.Provider.Common;

/// <summary>
/// Reduces a query text to a <c>[redacted] hash {sha256-prefix}, length {n}</c> descriptor unless
/// sensitive logging is enabled. Query text can carry literals (tokens, names); the logs must not
/// leak them.
/// </summary>
public static class QueryTextRedactor
{
    public static string Describe(string queryText, bool sensitiveLoggingEnabled)
    {
        if (sensitiveLoggingEnabled)
        {
            return queryText;
        }

        // The first 12 hex characters are 6 bytes of the SHA-256 digest, enough to match repeated
        // queries in logs without showing the text.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(queryText)))[..12];

        // Length counts UTF-16 characters, not the UTF-8 bytes that were hashed.
        return $"[redacted] hash {digest}, length {queryText.Length}";
    }
}
