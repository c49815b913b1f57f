// Stand-in for Microsoft.AnalysisServices: no Analysis Services engine runs here, so a server is a
// set of databases held in this process, one set per Data Source of the connection string.
using System.Collections.Concurrent;
using System.Data.Common;

namespace Microsoft.AnalysisServices;

public class Server
{
    private static readonly ConcurrentDictionary<string, Tabular.DatabaseCollection> Instances = new(StringComparer.OrdinalIgnoreCase);

    public bool Connected { get; private set; }

    public Tabular.DatabaseCollection Databases { get; private set; } = new();

    public void Connect(string connectionString)
    {
        var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
        if (!builder.TryGetValue("Data Source", out var dataSource) && !builder.TryGetValue("DataSource", out dataSource))
        {
            throw new ArgumentException("The connection string names no Data Source.", nameof(connectionString));
        }

        Databases = Instances.GetOrAdd(Convert.ToString(dataSource)!, _ => new Tabular.DatabaseCollection());
        Connected = true;
    }

    public void Disconnect()
    {
        Connected = false;
    }
}

public class Database
{
    public string Name { get; set; } = string.Empty;
}
