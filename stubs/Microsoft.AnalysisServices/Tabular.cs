// Stand-in for Microsoft.AnalysisServices.Tabular: the tabular server, its databases and the TMSL
// create script of a database held by the stand-in server.
using System.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.AnalysisServices.Tabular;

public class Server : Microsoft.AnalysisServices.Server
{
}

public class Database : Microsoft.AnalysisServices.Database
{
}

public class DatabaseCollection : IEnumerable<Database>
{
    private readonly List<Database> _databases = new();

    public void Add(Database database)
    {
        lock (_databases) _databases.Add(database);
    }

    public Database? FindByName(string name)
    {
        lock (_databases) return _databases.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public IEnumerator<Database> GetEnumerator()
    {
        lock (_databases) return _databases.ToList().GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public static class JsonScripter
{
    public static string ScriptCreate(Database database, bool includeRestrictedInformation)
    {
        var script = new JObject
        {
            ["create"] = new JObject
            {
                ["database"] = Microsoft.AnalysisServices.JsonSerializer.ToJson(database),
            },
        };
        return script.ToString(Formatting.Indented);
    }
}
