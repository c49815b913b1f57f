using System.Text.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.Visehub;

/// <summary>Anything that stops a scan from completing.</summary>
public class VisehubScanException : Exception
{
    public VisehubScanException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// The token endpoint refused the OAuth2 exchange. Kept separate from the
/// endpoint errors below: a bad or revoked key is not the same as data that
/// is unavailable.
/// </summary>
public sealed class VisehubTokenException : VisehubScanException
{
    public VisehubTokenException(int status, string? error, string? description, string? retryAfter = null)
        : base(Format(status, error, description, retryAfter))
    {
        Status = status;
        Error = error;
        // The description appears only in the message and is not kept as a property.
        RetryAfter = retryAfter;
    }

    public int Status { get; }
    public string? Error { get; }
    public string? RetryAfter { get; }

    private static readonly Dictionary<(int Status, string Error), string> Hints = new()
    {
        // Client faults, the same for every customer.
        [(401, "invalid_client")] = "key unknown, revoked or expired (ask Visehub for a new key), or the body was not form-encoded",
        [(400, "invalid_scope")] = "audience not accepted, or a client_id was sent",
        [(400, "invalid_grant")] = "key valid but the account is disabled or no longer allowed",
        [(429, "invalid_request")] = "per-IP rate limit reached; wait Retry-After (failed exchanges count toward it)",
    };

    private static string Format(int status, string? error, string? description, string? retryAfter)
    {
        // A hint is added only when the exact (status, error) pair is listed. The same error under
        // another status gets none.
        var hint = error is not null && Hints.TryGetValue((status, error), out var known) ? " " + known : "";
        var wait = string.IsNullOrEmpty(retryAfter) ? "" : $", Retry-After {retryAfter}s";
        // The description is capped at 300 characters so a long response body cannot flood the
        // message.
        return $"DMW token endpoint HTTP {status} {error}: {Truncate(description, 300)}{wait}{hint}".Trim();
    }

    /// <summary>
    /// Cuts by UTF-16 length, so the cut can fall inside a surrogate pair. A null value becomes an
    /// empty string.
    /// </summary>
    private static string Truncate(string? s, int max) => s is null ? "" : (s.Length <= max ? s : s[..max]);
}

/// <summary>
/// A dashboard endpoint answered but the scoped data is not there, so this is
/// not an error the way a bad key is.
/// </summary>
public sealed class VisehubEndpointUnavailableException : Exception
{
    /// <summary>
    /// This does not derive from VisehubScanException, so handlers catching scan failures will not
    /// catch it.
    /// </summary>
    public VisehubEndpointUnavailableException(string message) : base(message) { }
}
