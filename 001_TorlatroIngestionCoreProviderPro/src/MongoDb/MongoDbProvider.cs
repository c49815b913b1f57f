/*
 * Scans a MongoDB cluster and streams JSON records describing its databases and collections. A
 * client is built from either a full connection string or individual connection options, then
 * checked with a ping to the admin database before any scan. FetchProviderSpecific lists database
 * names, applies the optional name filter and, for each database, runs dbStats and collStats. It
 * yields one collection record per database as it goes, and a single array of database statistics
 * only after every database is processed. TestConnection and FetchProviderSpecific each replace
 * the shared _client field by calling SetClient first.
 */
using System.Runtime.CompilerServices;
using System.Web;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Core.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.MongoDb;

/// <summary>
/// Each primary constructor parameter is copied into a readonly field, and all methods read the
/// options and settings from those fields.
/// </summary>
public sealed class MongoDbProvider(
    ILogger<MongoDbProvider> logger,
    MongoDbConnectionOptions connectionOptions,
    MongoDbSettings providerSettings) : IJsonQueryProvider
{
    public const string Key = "core_mongodb";
    public const string Version = "1.0.0";

    private readonly ILogger<MongoDbProvider> _logger = logger;

    private readonly MongoDbConnectionOptions _connectionOptions = connectionOptions;

    private readonly MongoDbSettings _providerSettings = providerSettings;

    private MongoClient? _client;
    private const string AdminDbName = "admin";
    private const string IgnoreLocal = "local";
    
    private const string DbStats = "dbStats";
    private const string CollectionStats = "collStats";

    public bool UseSystemJson => false;

    /// <summary>
    /// Builds a new client and pings the admin database. Any failure, including a missing client,
    /// is rethrown as a plain Exception whose message is prefixed with the cause's message.
    /// </summary>
    public async Task TestConnection(CancellationToken ct)
    {
        SetClient();
        try
        {
            if (_client is null)
            {
                throw new NullReferenceException("Client for MongoDb cluster could not be established.");
            }
            await TestIsAdminConnection(_client, ct);
        }
        catch (Exception e)
        {
            throw new Exception("Cannot open connection to MongoDb cluster: " + e.Message);
        }
    }

    private async Task TestIsAdminConnection(MongoClient client, CancellationToken ct = default)
    {
        var adminCommand = new BsonDocument("ping", 1);
        var result = await client.GetDatabase(AdminDbName).RunCommandAsync<MongoDB.Bson.BsonDocument>(adminCommand, null, ct);
        // The ping reply must contain an "ok" field equal to 1, otherwise the connection is
        // treated as failed.
        if (!result.Contains("ok") || result["ok"] != 1)
        {
            throw new Exception("Test with ping to admin db failed. Either wrong connection or not logged as admin. Admin connection is needed to list databases.");
        }
    }

    /// <summary>
    /// A non-empty ConnectionString takes priority, and all other connection fields are then
    /// ignored.
    /// </summary>
    private void SetClient()
    {
        if (!string.IsNullOrEmpty(_connectionOptions.ConnectionString))
        {
            _client = new MongoClient(_connectionOptions.ConnectionString);
            return;
        }
        
        var builder = new MongoUrlBuilder
        {
            Scheme = _connectionOptions.UseSrvSchema ? ConnectionStringScheme.MongoDBPlusSrv : ConnectionStringScheme.MongoDB,
            Server = new MongoServerAddress(_connectionOptions.Host),
            Username = _connectionOptions.Username,
            Password = _connectionOptions.Password,
            UseTls = _connectionOptions.UseTls,
            AuthenticationSource = _connectionOptions.AuthSource
        };

        var mongoUrl = builder.ToMongoUrl();

        // Optional settings are merged into the query string of the built URL. An entry with a key
        // that is already present overwrites that parameter, and entries with null values are
        // skipped.
        if (_connectionOptions.OptionalSettings != null)
        {
            var uri = new Uri(mongoUrl.ToString());
            // GetLeftPart(UriPartial.Path) keeps scheme, credentials, host and path but drops the
            // query, so the merged query can be reattached without duplicating it.
            var scheme = uri.GetLeftPart(UriPartial.Path);
            var query = HttpUtility.ParseQueryString(uri.Query);
            
            foreach (var k in _connectionOptions.OptionalSettings.Where(x => x.Value != null))
            {
                query[k.Key] = k.Value.ToString();    
            }

            var customQuery = query.ToString();
            
            mongoUrl = new MongoUrl($"{scheme}?{customQuery}");
        }

        _client = new MongoClient(mongoUrl);

    }

    public async IAsyncEnumerable<JToken> FetchQuery(string query)
    {
        await Task.CompletedTask;
        yield break;
    }

    public async IAsyncEnumerable<(string, JToken)> FetchProviderSpecific()
    {
        _logger.LogInformation("Setting up connection to MongoDb cluster:");
        SetClient();
        if (_client is null)
        {
            _logger.LogInformation("Connection failed");
            throw new NullReferenceException("Client for MongoDb cluster was not established.");
        }

        await TestIsAdminConnection(_client);
        _logger.LogInformation("Connection set");
        
        _logger.LogInformation("Processing databases:");

        // The full name list is read before filtering, so a configured name that does not exist on
        // the cluster is silently absent rather than an error.
        var databases = await _client.ListDatabaseNamesAsync();
        var databasesList = databases.ToList();
        // An empty Databases setting means no filter: every database is scanned.
        if (_providerSettings.Databases.Count > 0)
        {
            databasesList = databasesList.Where(db => _providerSettings.Databases.Contains(db)).ToList();
            _logger.LogInformation("Applied filter for databases");
        }

        var dbs = new JArray();
        foreach (var databaseName in databasesList)
        {
            // The "local" database and empty names are skipped even when the filter lists them.
            if (string.IsNullOrEmpty(databaseName) || databaseName == IgnoreLocal)
            {
                continue;
            }
            
            _logger.LogInformation("Processing database: '{DatabaseName}'", databaseName);
            var db = _client.GetDatabase(databaseName);

            if (db is null)
            {
                throw new NullReferenceException($"Could not get database {databaseName} even though it exists.");
            }

            IMongoDatabase? dbAdapter = db;
            // The dbStats result is held until this database's collections have all been
            // processed, and is only appended to dbs after the collection record is yielded.
            var dbStatistics = await dbAdapter.RunCommandAsync<MongoDB.Bson.BsonDocument>(new BsonDocument(DbStats, 1));

            if (dbStatistics == null)
            {
                throw new NullReferenceException($"Could not get database statistics for db {databaseName}");
            }
            
            var collectionListForDb = await dbAdapter.ListCollectionsAsync();
            
            _logger.LogInformation("Processing collections of database: '{DatabaseName}'", databaseName);
            var collections = new JArray();
            // Any collection entry without a non-empty "name" aborts the whole scan, so records
            // not yet yielded, including the final database array, are never produced.
            foreach (var collectionInformation in await collectionListForDb.ToListAsync())
            {
                if (collectionInformation == null || !collectionInformation.Contains("name"))
                {
                    throw new NullReferenceException("Could not get collection information or information doesn't contain collection name.");
                }
                
                var collectionName = collectionInformation["name"].AsString;

                if (string.IsNullOrEmpty(collectionName))
                {
                    throw new NullReferenceException("Could not get collection name, name is either null or empty.");
                }
                
                _logger.LogInformation("Processing collection: '{CollectionName}'", collectionName);

                // collStats takes the collection name as the command value, e.g. { collStats:
                // "orders" } for a collection named orders.
                var collectionStatistics = await dbAdapter.RunCommandAsync<MongoDB.Bson.BsonDocument>(new BsonDocument(CollectionStats, collectionName));

                if (collectionStatistics == null)
                {
                    throw new NullReferenceException($"Could not get statistics for collection: '{collectionName}'.");
                }

                // BSON results are serialized with ToJson and reparsed into JObjects so they can
                // be nested in the Newtonsoft output.
                var collectionEntity = JObject.Parse(collectionStatistics.ToJson());
                var information = JObject.Parse(collectionInformation.ToJson());

                var wrappedCollection = WrapCollection(collectionName, collectionEntity, information);
                collections.Add(JObject.FromObject(wrappedCollection));
            }

            // One record is yielded per database as soon as its collections are done, so a
            // consumer receives collection data before any database statistics.
            yield return ("core_mongodb_api_collection", WrapCollections(databaseName, collections));

            dbs.Add(WrapDatabase(databaseName, JObject.Parse(dbStatistics.ToJson())));
        }

        // The database array is yielded once, after the loop, and contains only databases whose
        // collections were all processed.
        yield return ("core_mongodb_api_database", JToken.FromObject(dbs));

        _logger.LogInformation("MongoDb scan finished");
    }

    /// <summary>
    /// Produces { databaseName, databaseStatistics } for the final "core_mongodb_api_database"
    /// array.
    /// </summary>
    private JObject WrapDatabase(string databaseName, JToken databaseStatistics)
    {
        return new JObject
        {
            { "databaseName", databaseName },
            { "databaseStatistics", databaseStatistics }
        };
    }

    /// <summary>
    /// Produces { databaseName, collections } for one "core_mongodb_api_collection" record.
    /// </summary>
    private JObject WrapCollections(string databaseName, JToken content)
    {
        return new JObject
        {
            { "databaseName", databaseName },
            { "collections", content }
        };
    }

    /// <summary>
    /// Pairs the collStats output with the listCollections entry for one collection under
    /// "statistics" and "information".
    /// </summary>
    private JObject WrapCollection(string collectionName, JToken statistics, JToken information)
    {
        return new JObject
        {
            { "collectionName", collectionName },
            { "statistics", statistics },
            { "information", information }
        };
    }
}
