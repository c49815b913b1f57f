namespace BelnoNex.Services;

/// <summary>
/// Thread-safe holder for the current ingestion-cloud access token. <see cref="Current"/> is
/// replaced atomically (reference read/write) so concurrent request handlers never observe a torn value.
/// </summary>
public sealed class AccessTokenCache
{
    /// <summary>
    /// volatile makes a set visible to other threads on the next read; a reference write is atomic
    /// anyway.
    /// </summary>
    private volatile AccessTokenEntry _current = AccessTokenEntry.Empty;

    public AccessTokenEntry Current
    {
        get => _current;
        set => _current = value;
    }
}

/// <param name="Token">The bearer JWT.</param>
/// <param name="ExpiresAtUtc">When the token expires.</param>
public sealed record AccessTokenEntry(string Token, DateTime? ExpiresAtUtc)
{
    /// <summary>An empty, never-usable entry used before any token has been resolved.</summary>
    public static readonly AccessTokenEntry Empty = new(string.Empty, null);

    /// <summary>Whether this entry has a non-empty token with a known expiry that is still valid at <paramref name="utcNow"/>, refreshing within <paramref name="refreshWindow"/> of expiry.</summary>
    public bool IsUsableAt(DateTime utcNow, TimeSpan refreshWindow)
    {
        if (string.IsNullOrEmpty(Token))
        {
            return false;
        }

        if (ExpiresAtUtc is null)
        {
            return false;
        }

        // With a 5-minute window, a token expiring at 12:00 is usable only before 11:55.
        return ExpiresAtUtc.Value - refreshWindow > utcNow;
    }
}
