// Stand-in for Microsoft.AnalysisServices.Tabular: the tabular server, its databases (read from the
// server's folder, see Server.cs) and the TMSL create script of a database.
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

public class DatabaseCollection(IEnumerable<Database> databases) : IEnumerable<Database>
{
    private readonly List<Database> _databases = databases.ToList();

    public Database? FindByName(string name)
    {
        return _databases.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public IEnumerator<Database> GetEnumerator() => _databases.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public static class JsonScripter
{
    /// <summary>
    /// Ignores includeRestrictedInformation, unlike the real JsonScripter, which omits restricted
    /// information such as passwords when it is false.
    /// </summary>
    public static string ScriptCreate(Database database, bool includeRestrictedInformation)
    {
        var script = new JObject
        {
            ["create"] = new JObject
            {
                ["database"] = database.Json.DeepClone(),
            },
        };
        return script.ToString(Formatting.Indented);
    }
}
