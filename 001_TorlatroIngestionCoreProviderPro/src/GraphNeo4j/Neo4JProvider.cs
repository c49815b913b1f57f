using Torlatro.Ingestion.Core.Provider.Providers.Sql;
using Neo4j.Driver;
using Microsoft.Extensions.Logging;
using System.Collections.Frozen;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Dbt;
using Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;

namespace Torlatro.Ingestion.Core.Provider.Providers.GraphNeo4j;

public sealed class Neo4JProvider : IDbDataProvider
{
    public const string Key = "core_neo4j";
    public const string Version = "1.0.0";

    private readonly Neo4JProviderConnectionOptions _connectionOptions;
    private IDriver _driver;
    private string _database;

    public bool IterateDatabases => true;
    public DatabaseProviderSettings Settings { get; }

    public Neo4JProvider(Neo4JProviderConnectionOptions connectionOptions,
        DatabaseProviderSettings providerSettings)
    {
        _connectionOptions = connectionOptions;
        Settings = providerSettings;
    }

    public async Task TestConnection(CancellationToken cancellationToken)
    {
        InitializeDriver();
        await _driver.VerifyConnectivityAsync();
        await Close();
    }

    public Task ChangeDatabase(string databaseName)
    {
        _database = databaseName;
        return Task.CompletedTask;
    }

    public Task Open(CancellationToken ct = default)
    {
        InitializeDriver();
        return Task.CompletedTask;
    }

    public async Task Close()
    {
        var driver = _driver;
        _driver = null;

        if (driver != null)
            await driver.DisposeAsync();
    }

    public async Task FetchQuery(string query, Func<object[], Task> setDataRow,
        Action<IReadOnlyCollection<JsonMetadataColumn>> setMetadata = null)
    {
        InitializeDriver();

        // Create a session, optionally scoped to a specific database
        await using var session = string.IsNullOrEmpty(_database)
            ? _driver.AsyncSession()
            : _driver.AsyncSession(o => o.WithDatabase(_database));

        // Execute the Cypher query
        var result = await session.RunAsync(query);
        setMetadata?.Invoke((await result.KeysAsync()).Select((key, i) => new JsonMetadataColumn { ColumnId = i, ColumnName = key }).ToList());

        // Iterate through each record in the result
        await foreach (var record in result)
        {
            // Send the values of the record to the data row handler
            await setDataRow(record.Values.Values.ToArray());
        }
    }

    /// <summary>
    /// Builds the appropriate Neo4j IAuthToken based on configured credentials.
    /// Checks in order: Bearer token, Kerberos token, Basic credentials.
    /// </summary>
    private IAuthToken GetAuthToken()
    {
        if (!string.IsNullOrWhiteSpace(_connectionOptions.Token))
        {
            return AuthTokens.Bearer(_connectionOptions.Token);
        }

        if (!string.IsNullOrWhiteSpace(_connectionOptions.KerberosToken))
        {
            // Note: Neo4j .NET driver has limited Kerberos support
            // For full Kerberos/Kinit support, you may need to use Basic auth with pre-established tickets
            // or use the native auth_ticket parameter in the connection URI
            return AuthTokens.Kerberos(_connectionOptions.KerberosToken);
        }

        return AuthTokens.Basic(_connectionOptions.User, _connectionOptions.Password);
    }

    private void InitializeDriver()
    {
        if (_driver == null)
        {
            _driver = GraphDatabase.Driver(_connectionOptions.Url, GetAuthToken());
        }

        _driver.VerifyConnectivityAsync();
    }

}
