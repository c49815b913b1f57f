/*
 * Extracts the model definition of each SSAS Tabular database as JSON through the Tabular Object
 * Model. Depending on the permission level, it either connects once to the server and enumerates
 * its databases, or connects separately to each listed database by setting its catalog. For every
 * database found it scripts a create command and yields the create body under one result key. The
 * single _server field carries the current connection between these steps, and error messages that
 * may contain credentials pass through MaskSecrets first.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Logging;
using Microsoft.AnalysisServices.Tabular;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.CompilerServices;

namespace Torlatro.Ingestion.Core.Provider.Providers.SsasTabular
{
    public class SsasTabularProvider : IJsonProvider
    {
        public const string Key = "core_ssas_tabular";
        public const string Version = "1.0.0";

        private readonly SsasTabularConnectionOptions _connectionOptions;
        private readonly SsasTabularSettings _providerSettings;
        private readonly ILogger<SsasTabularProvider> _logger;
        /// <summary>
        /// Holds the current connection; SetConnection replaces it, and FetchData disconnects it
        /// between databases in database mode.
        /// </summary>
        private Server _server;

        public SsasTabularProvider(SsasTabularConnectionOptions connectionOptions, SsasTabularSettings providerSettings, ILogger<SsasTabularProvider> logger)
        {
            _connectionOptions = connectionOptions;
            _providerSettings = providerSettings;
            _logger = logger;
        }

        public Task TestConnection(CancellationToken ct)
        {
            try
            {
                // Connects without a catalog, so this is a server-level check; the connection is
                // left open on _server.
                SetConnection();
                if (_server == null)
                {
                    throw new Exception("Connection to SSAS Tabular server could not be established.");
                };
            }
            catch (Exception ex)
            {
                throw new Exception($"Cannot open connection to SSAS Tabular. If you don't have server permission and you are using database permission on each db individually, then 'test connection' won't work. \n Error message: {MaskSecrets(ex.Message)}");
            }

            return Task.CompletedTask;
        }

        public async IAsyncEnumerable<(string Key, JToken Data)> FetchData()
        {
            // As an async iterator, this check and everything after it run only when enumeration
            // starts, not when FetchData is called.
            if (_providerSettings.PermissionLevel != SsasTabularPermissionLevel.Server.Name && _providerSettings.PermissionLevel != SsasTabularPermissionLevel.Database.Name)
            {
                throw new Exception("Permission level is not valid. Choose either 'server' or 'database'.");
            }

            if (_providerSettings.PermissionLevel == SsasTabularPermissionLevel.Server.Name)
            {
                try
                {
                    _logger.LogInformation("Setting up connection to SSAS Tabular server.");
                    SetConnection();
                    if (_server == null)
                    {
                        throw new NullReferenceException("Client for SSAS Tabular server could not be established, connection returned null.");
                    }
                    _logger.LogInformation("Connection to server was successfully established.");
                }
                catch (Exception ex)
                {
                    throw new Exception("Could not establish connection to SSAS Tabular server. \n " +
                                        $"Failed with error: {MaskSecrets(ex.Message)}");
                }
            }

            // In server mode _server is already connected here because GetDatabases reads its
            // database list; in database mode the list comes only from settings.
            List<string> dbList = GetDatabases();
            if (dbList.Count == 0)
            {
                yield break;
            }

            foreach (string dbName in dbList)
            {
                if (_providerSettings.PermissionLevel == SsasTabularPermissionLevel.Database.Name)
                {
                    try
                    {
                        // Each database gets its own connection with Initial Catalog set, so the
                        // previous one is disconnected first.
                        _server?.Disconnect();
                        _logger.LogInformation($"Setting up connection to SSAS Tabular to database '{dbName}'.");
                        SetConnection(dbName);
                        if (_server == null)
                        {
                            throw new Exception($"Connection returned null while attempting connection to: {dbName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new Exception($"Could not establish connection to SSAS Tabular database: {dbName}. Try checking given database name or permissions. \n " +
                                            $"Failed with error: {MaskSecrets(ex.Message)}");
                    }
                }

                _logger.LogInformation($"Processing database: {dbName}");

                // In database mode, a listed name that does not exist on the server is logged and
                // skipped here rather than failing the run.
                Microsoft.AnalysisServices.Tabular.Database database = _server.Databases.FindByName(dbName);

                if (database == null)
                {
                    _logger.LogWarning($"Could not find database {dbName}, skipping.");
                    continue;
                }

                JToken script = JToken.Parse(JsonScripter.ScriptCreate(database, false));
                // Uses the body under the top-level create key when present, otherwise the whole
                // script.
                JToken createToken = script["create"] ?? script;

                yield return (SsasTabularResult.ApiModel, data: createToken);
            }

            // Only database mode disconnects at the end; a server-level connection stays on
            // _server.
            if (_providerSettings.PermissionLevel == SsasTabularPermissionLevel.Database.Name)
            {
                _server?.Disconnect();
            }
        }

        private void SetConnection(string? dbName = null)
        {
            string connString = CreateConnectionString(dbName);
            _server = ConnectServer(connString);
        }
        private string CreateConnectionString(string? dbName = null)
        {
            // Example: DataSource srv and dbName Sales with no credentials give "Data
            // Source=srv;Initial Catalog=Sales;"; with all three credentials set, User ID and
            // Password are appended after that.
            string connectionString =
                $"Data Source={_connectionOptions.DataSource};";

            if (dbName != null)
            {
                connectionString += $"Initial Catalog={dbName};";
            }

            if (!IsLocalConnection(_connectionOptions.ClientId, _connectionOptions.TenantId, _connectionOptions.ClientSecret))
            {
                // User ID has the form app:clientId@tenantId, with the client secret as the
                // password.
                connectionString +=
                    $"User ID=app:{_connectionOptions.ClientId}@{_connectionOptions.TenantId};" +
                    $"Password={_connectionOptions.ClientSecret};" +
                    $"Persist Security Info=True;";
            }

            return connectionString;
        }
        private Server ConnectServer(string connectionString)
        {
            Server server = new();
            try
            {
                server.Connect(connectionString);
                return server;
            }
            catch (Exception ex)
            {
                throw new Exception($"Cannot connect to SSAS Tabular server: {MaskSecrets(ex.Message)}");
            }
        }
        private string MaskSecrets(string text)
        {
            // Masks any secrets SecretTextMasker finds inside the data source string, plus the
            // client secret when one is set.
            List<string> secrets = SecretTextMasker.SecretsInText(_connectionOptions.DataSource).ToList();
            if (!string.IsNullOrWhiteSpace(_connectionOptions.ClientSecret))
            {
                secrets.Add(_connectionOptions.ClientSecret);
            }

            return SecretTextMasker.Mask(text, secrets);
        }
        private bool IsLocalConnection(string clientId, string tenantId, string clientSecret)
        {
            // If any one of the three credentials is missing, the connection counts as local, so
            // no User ID or Password is added at all.
            if (string.IsNullOrWhiteSpace(clientId)
                || string.IsNullOrWhiteSpace(tenantId)
                || string.IsNullOrWhiteSpace(clientSecret))
            {
                return true;
            }
            return false;
        }
        private List<string> GetDatabases()
        {
            if (_providerSettings.PermissionLevel == SsasTabularPermissionLevel.Database.Name)
            {
                // Database mode cannot enumerate the server, so the included list is the whole
                // list and is returned unchecked; a missing name is only noticed later by
                // FindByName.
                if (_providerSettings.IncludedDatabases.Count == 0)
                {
                    throw new Exception("When 'permissionLevel' is set to 'database' you must have at least one database set in 'includedDatabases'.");
                }
                return _providerSettings.IncludedDatabases.ToList();
            }

            // Server mode allows either filter alone but not both; with neither, every database on
            // the server is returned.
            if (_providerSettings.IncludedDatabases.Any() && _providerSettings.ExcludedDatabases.Any())
            {
                throw new Exception("Cannot filter databases by included and excluded databases at the same time. Choose one of them.");
            }


            var tmp = _server.Databases.Cast<Microsoft.AnalysisServices.Tabular.Database>().Select(x => x.Name).ToList();


            if (_providerSettings.IncludedDatabases.Any())
            {
                // Keeps server order; an included name absent from the server is dropped without
                // notice.
                return [.. tmp.Where(db => _providerSettings.IncludedDatabases.Contains(db))];
            }

            if (_providerSettings.ExcludedDatabases.Any())
            {
                return [.. tmp.Where(db => !_providerSettings.ExcludedDatabases.Contains(db))];
            }

            return tmp;
        }

        internal static class SsasTabularResult
        {
            /// <summary>
            /// Key paired with every model that FetchData yields.
            /// </summary>
            public const string ApiModel = "core_ssas_tabular_api_model";
        }
    }
}
