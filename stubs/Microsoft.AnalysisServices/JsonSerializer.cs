// Stand-in for Microsoft.AnalysisServices: the JSON form of a database held by the stand-in server.
using Newtonsoft.Json.Linq;

namespace Microsoft.AnalysisServices;

public sealed class SerializeOptions
{
}

public static class JsonSerializer
{
    public static string SerializeDatabase(Database database, SerializeOptions? options = null)
    {
        return ToJson(database).ToString();
    }

    internal static JObject ToJson(Database database)
    {
        return new JObject
        {
            ["name"] = database.Name,
            ["id"] = database.Name,
        };
    }
}
