// Replacement for the EventStore.Client package: client settings read from an "esdb://" connection string.
namespace EventStore.Client;

public sealed class EventStoreClientSettings
{
    private EventStoreClientSettings(string address, UserCredentials? defaultCredentials, bool insecure)
    {
        Address = address;
        DefaultCredentials = defaultCredentials;
        ConnectivitySettings = new EventStoreClientConnectivitySettings(insecure);
    }

    /// <summary>
    /// The hosts of the connection string; clients with the same hosts share one in-process store.
    /// </summary>
    internal string Address { get; }

    public UserCredentials? DefaultCredentials { get; }

    public EventStoreClientConnectivitySettings ConnectivitySettings { get; }

    /// <summary>
    /// Reads "esdb://[user:password@]host[:port][,host[:port]...][/][?key=value&amp;...]" (or "esdb+discover://");
    /// tls=false makes the connection insecure.
    /// </summary>
    public static EventStoreClientSettings Create(string connectionString)
    {
        var schemeEnd = connectionString.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd < 0)
            throw new FormatException("The connection string has no scheme.");

        var scheme = connectionString[..schemeEnd].ToLowerInvariant();
        if (scheme != "esdb" && scheme != "esdb+discover")
            throw new FormatException($"Unknown scheme '{scheme}'.");

        var rest = connectionString[(schemeEnd + 3)..];
        var queryStart = rest.IndexOf('?');
        var query = queryStart < 0 ? "" : rest[(queryStart + 1)..];
        var authority = (queryStart < 0 ? rest : rest[..queryStart]).TrimEnd('/');

        UserCredentials? credentials = null;
        var at = authority.LastIndexOf('@');
        if (at >= 0)
        {
            var userInfo = authority[..at];
            var colon = userInfo.IndexOf(':');
            if (colon <= 0)
                throw new FormatException("The user info must be 'user:password'.");
            credentials = new UserCredentials(Uri.UnescapeDataString(userInfo[(colon + 1)..]));
            authority = authority[(at + 1)..];
        }

        var hosts = authority.Split(',');
        foreach (var host in hosts)
        {
            var parts = host.Split(':');
            if (parts[0].Length == 0 || parts.Length > 2 || (parts.Length == 2 && !ushort.TryParse(parts[1], out _)))
                throw new FormatException($"Invalid host '{host}'.");
        }

        var insecure = false;
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            if (kv.Length != 2)
                throw new FormatException($"Invalid setting '{pair}'.");
            if (kv[0].Equals("tls", StringComparison.OrdinalIgnoreCase))
                insecure = !bool.Parse(kv[1]);
        }

        return new EventStoreClientSettings(authority.ToLowerInvariant(), credentials, insecure);
    }
}

public sealed class EventStoreClientConnectivitySettings
{
    internal EventStoreClientConnectivitySettings(bool insecure) => Insecure = insecure;

    public bool Insecure { get; }
}
