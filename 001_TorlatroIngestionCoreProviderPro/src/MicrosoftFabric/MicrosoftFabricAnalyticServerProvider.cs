/*
 * Connects to a workspace's analysis endpoint through the Analysis Services client library and
 * exports each database model as JSON. One of the public ConnectToWorkspace overloads must run
 * first. Each builds a connection string, and the private overload opens a Server kept in a field.
 * GetTomJsons then serializes every database and deserializes it into AnalyticServerDataset. For
 * each data source it asks MashupArchiveReader to read the connection string within the
 * DecompressionLimits given at construction, and attaches any package and formulas found.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model.AnalyticalServerData;
using Torlatro.Ingestion.Shared.Security;
using Microsoft.AnalysisServices;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;

/// <summary>
/// Wraps an HttpRequestException and keeps its request error, message and status code, with the
/// original as the inner exception, so catch blocks can tell it apart by type.
/// </summary>
internal sealed class FabricContinuationRequestException : HttpRequestException
{
    public FabricContinuationRequestException(HttpRequestException inner)
        : base(
            inner.HttpRequestError,
            inner.Message,
            inner,
            inner.StatusCode)
    {
    }
}

public sealed class MicrosoftFabricAnalyticServerProvider
{
    /// <summary>
    /// The workspace name is joined after a slash, so workspace Sales gives this base followed by
    /// /Sales, quoted as the DataSource value.
    /// </summary>
    private const string BaseApiUrl = "powerbi://api.powerbi.com/v1.0/myorg";
    private readonly ILogger<MicrosoftFabricAnalyticServerProvider> _logger;
    private readonly DecompressionLimits _limits;
    /// <summary>
    /// Null until a ConnectToWorkspace call; each call replaces it with a new Server.
    /// </summary>
    private Server? _server;

    public MicrosoftFabricAnalyticServerProvider(ILogger<MicrosoftFabricAnalyticServerProvider> logger,
        DecompressionLimits limits)
    {
        _logger = logger;
        _limits = limits;
    }

    /// <summary>
    /// Azure AD service-principal connection string (microsoft analytical database
    /// connection protocol).
    /// </summary>
    public void ConnectToWorkspace(string workspaceName, string clientId, string clientSecret, string tenantId)
    {
        // A service principal signs in with a User ID of the form app:clientId@tenantId and uses
        // the client secret as the password.
        var connectionString =
            $"DataSource=\"{string.Join('/', BaseApiUrl, workspaceName)}\"" +
            $";User ID=app:{clientId}@{tenantId};" +
            $"Password={clientSecret};";

        ConnectToWorkspace(connectionString, workspaceName);
    }

    public void ConnectToWorkspace(string workspaceName, string userId, string password)
    {
        // User credentials go into User ID and Password exactly as given, without quoting.
        var connectionString =
            $"DataSource=\"{string.Join('/', BaseApiUrl, workspaceName)}\"" +
            $";User ID={userId};" +
            $"Password={password};";

        ConnectToWorkspace(connectionString, workspaceName);
    }

    private void ConnectToWorkspace(string connectionString, string workspaceName)
    {
        _logger.LogInformation("Connecting to workspace {@WorkspaceName}", workspaceName);
        _server = new Server();
        // A failed connect is logged and rethrown to the caller.
        try
        {
            _server.Connect(connectionString);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Error in connection to Microsoft Fabric analytics server");
            throw;
        }
    }

    public async Task<IReadOnlyCollection<AnalyticServerDataset>> GetTomJsons()
    {
        var databases = new List<AnalyticServerDataset>();
        // A disconnected server is only logged here; the loop below still reads its Databases.
        if (_server?.Connected == false)
            _logger.LogWarning("Connection to Microsoft Fabric is not set");

        foreach (Database database in _server.Databases)
        {
            _logger.LogInformation("Getting data from database {@DatabaseName}", database.Name);
            // The library's JSON serializer turns the database into text, which Newtonsoft then
            // maps onto the dataset model.
            var jsonDatabaseString = Microsoft.AnalysisServices.JsonSerializer.SerializeDatabase(database);
            // Empty JSON, or JSON that deserializes to null, skips the database instead of adding
            // an empty entry.
            if (!string.IsNullOrEmpty(jsonDatabaseString))
            {
                var powerBiAnalyticDataset = JsonConvert.DeserializeObject<AnalyticServerDataset>(jsonDatabaseString);
                if (powerBiAnalyticDataset != null)
                {
                    if (powerBiAnalyticDataset.ServerModel?.DataSources != null)
                    {
                        // Data sources are handled one at a time, each awaited before the next.
                        foreach (var ds in powerBiAnalyticDataset.ServerModel.DataSources)
                            await ProcessConnectionString(ds);
                    }

                    // A dataset is added even when it has no data sources.
                    databases.Add(powerBiAnalyticDataset);
                }
            }
        }

        return databases;
    }

    private async Task ProcessConnectionString(AnalyticServerDatasource ds)
    {
        // No cancellation token is passed in, so this read cannot be cancelled. A null result
        // leaves the source's Mashup as it was.
        var mashup = await MashupArchiveReader.TryReadAsync(
            ds.ConnectionString, ds.Name, _limits, _logger, CancellationToken.None);
        if (mashup is not null)
            ds.Mashup = new Mashup
            {
                Package = mashup.Package,
                Formulas = mashup.Formulas,
            };
    }
}
