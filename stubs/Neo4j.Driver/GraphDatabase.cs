// Stand-in for the Neo4j.Driver package: the driver entry point and auth tokens. No Bolt server is reached;
// drivers of the same host share the graphs held in the process (see InProcessGraph).
namespace Neo4j.Driver;

public interface IAuthToken
{
}

internal sealed class AuthToken : IAuthToken;

public static class AuthTokens
{
    public static IAuthToken Basic(string username, string password) => new AuthToken();

    public static IAuthToken Bearer(string token) => new AuthToken();

    public static IAuthToken Kerberos(string base64EncodedTicket) => new AuthToken();
}

public static class GraphDatabase
{
    public static IDriver Driver(string uri, IAuthToken authToken)
    {
        ArgumentNullException.ThrowIfNull(authToken);
        var parsed = new Uri(uri);
        if (parsed.Scheme is not ("bolt" or "bolt+s" or "bolt+ssc" or "neo4j" or "neo4j+s" or "neo4j+ssc"))
            throw new ArgumentException($"Unsupported URI scheme: {parsed.Scheme}", nameof(uri));
        return new InProcessDriver(parsed.Authority);
    }
}
