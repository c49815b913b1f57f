// Stand-in for Microsoft.AnalysisServices: the JSON form of a database, as its file holds it.
namespace Microsoft.AnalysisServices;

public sealed class SerializeOptions
{
}

public static class JsonSerializer
{
    public static string SerializeDatabase(Database database, SerializeOptions? options = null)
    {
        return database.Json.ToString();
    }
}
