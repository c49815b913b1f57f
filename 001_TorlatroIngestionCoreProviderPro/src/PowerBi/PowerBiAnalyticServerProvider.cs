/*
 * Connects to a Power BI workspace through the Analysis Services client and turns each database's
 * model into an AnalyticServerDataset. A public ConnectToWorkspace overload, for a service
 * principal or for user credentials, builds a connection string and opens a Server kept in a
 * field. GetTomJsons reads from that server, so it must be called after a connect. Each database
 * is serialized to JSON and deserialized into the dataset model. Each data source's connection
 * string then goes to MashupArchiveReader with the decompression limits, and any result it returns
 * is attached as a Mashup. Databases that serialize to empty text or deserialize to null are
 * skipped.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model.AnalyticalServerData;
using Torlatro.Ingestion.Shared.Security;
using Microsoft.AnalysisServices;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi;

public sealed class PowerBiAnalyticServerProvider
{
    private const string BaseApiUrl = "powerbi://api.powerbi.com/v1.0/myorg";
    private readonly ILogger<PowerBiAnalyticServerProvider> _logger;
    private readonly DecompressionLimits _limits;
    /// <summary>
    /// Set by ConnectToWorkspace and read by GetTomJsons; each connect replaces it with a new
    /// Server.
    /// </summary>
    private Server? _server;

    public PowerBiAnalyticServerProvider(ILogger<PowerBiAnalyticServerProvider> logger, DecompressionLimits limits)
    {
        this._logger = logger;
        this._limits = limits;
    }

    public void ConnectToWorkspace(string workspaceName, string clientId, string clientSecret, string tenantId)
    {
        // The data source is the base path and the workspace name joined by a slash, and the user
        // is given as app:clientId@tenantId.
        var initialCatalog = $@"DataSource=""{string.Join("/", BaseApiUrl, workspaceName)}"""
                             + $";User ID=app:{clientId}@{tenantId};"
                             + $"Password={clientSecret};";
        this.ConnectToWorkspace(initialCatalog, workspaceName);
    }

    public void ConnectToWorkspace(string workspaceName, string userId, string password)
    {
        var initialCatalog = $@"DataSource=""{string.Join("/", BaseApiUrl, workspaceName)}"""
                             + $";User ID={userId};"
                             + $"Password={password};";
        this.ConnectToWorkspace(initialCatalog, workspaceName);
    }

    /// <summary>
    /// Any connection failure is logged and then rethrown to the caller.
    /// </summary>
    private void ConnectToWorkspace(string connectionString, string workspaceName)
    {
        this._logger.LogInformation("Connecting to workspace {@WorkspaceName}", workspaceName);

        this._server = new Server();
        try
        {
            this._server.Connect(connectionString);
        }
        catch (Exception e)
        {
            this._logger.LogWarning(e, "Error in connection to PowerBi analytics server");
            throw;
        }
    }

    public async Task<IReadOnlyCollection<AnalyticServerDataset>> GetTomJsons()
    {
        var databases = new List<AnalyticServerDataset>();
        if (this._server?.Connected == false)
        {
            this._logger.LogWarning("Connection to PowerBI is not set");
        }

        foreach (Database database in this._server.Databases)
        {
            this._logger.LogInformation("Getting data from database {@DatabaseName}", database.Name);

            // Serializes the whole database with default options; empty output leaves nothing to
            // deserialize, so that database is left out.
            var dbSerialized = Microsoft.AnalysisServices.JsonSerializer.SerializeDatabase(database, options: null);
            if (string.IsNullOrEmpty(dbSerialized))
                continue;

            var powerBiAnalyticDataset = JsonConvert.DeserializeObject<AnalyticServerDataset>(dbSerialized);
            if (powerBiAnalyticDataset == null)
                continue;

            if (powerBiAnalyticDataset.ServerModel?.DataSources != null)
            {
                foreach (var ds in powerBiAnalyticDataset.ServerModel.DataSources)
                {
                    // Awaited one at a time, so data sources are processed in order and each can
                    // receive its Mashup before the dataset is added.
                    await this.ProcessConnectionString(ds);
                }
            }

            databases.Add(powerBiAnalyticDataset);
        }

        return databases;
    }

    private async Task ProcessConnectionString(AnalyticServerDatasource ds)
    {
        var mashup = await MashupArchiveReader.TryReadAsync(
            ds.ConnectionString, ds.Name, this._limits, this._logger);
        if (mashup is not null)
        {
            ds.Mashup = new Mashup { Package = mashup.Package, Formulas = mashup.Formulas };
        }
    }
}
