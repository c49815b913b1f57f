// Stand-in for Microsoft.AnalysisServices: no Analysis Services engine runs here, so a server is a folder of
// files under the root folder named by ANALYSIS_SERVICES_ROOT. A Data Source's folder is named as the Data Source
// with each of \ / : * ? " < > | replaced by _ (powerbi://api.powerbi.com/v1.0/myorg/Sales is the folder
// powerbi___api.powerbi.com_v1.0_myorg_Sales); each *.json file in it is one TMSL database (name, id,
// compatibilityLevel, model with its tables and dataSources, ...), read on Connect.
using System.Data.Common;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.AnalysisServices;

public class Server
{
    public bool Connected { get; private set; }

    public Tabular.DatabaseCollection Databases { get; private set; } = new([]);

    public void Connect(string connectionString)
    {
        var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
        if (!builder.TryGetValue("Data Source", out var dataSource) && !builder.TryGetValue("DataSource", out dataSource))
        {
            throw new ArgumentException("The connection string names no Data Source.", nameof(connectionString));
        }

        var folderName = Regex.Replace(Convert.ToString(dataSource)!, @"[\\/:*?""<>|]", "_");
        var root = Environment.GetEnvironmentVariable("ANALYSIS_SERVICES_ROOT");
        if (root is null || !Directory.Exists(Path.Combine(root, folderName)))
        {
            throw new ConnectionException($"A connection cannot be made to {dataSource}: there is no folder {folderName} under ANALYSIS_SERVICES_ROOT.");
        }

        Databases = new(Directory.GetFiles(Path.Combine(root, folderName), "*.json").Order(StringComparer.Ordinal).Select(Read));
        Connected = true;
    }

    public void Disconnect()
    {
        Connected = false;
    }

    private static Tabular.Database Read(string file)
    {
        try
        {
            var json = JObject.Parse(File.ReadAllText(file));
            return json["name"]?.Type == JTokenType.String ? new Tabular.Database { Json = json } : throw new JsonException("it has no name.");
        }
        catch (JsonException e)
        {
            throw new InvalidDataException($"{file} is not a TMSL database JSON: {e.Message}", e);
        }
    }
}

public class Database
{
    internal JObject Json { get; init; } = new();

    public string Name => (string)Json["name"]!;
}

public class ConnectionException(string message) : Exception(message);
