using System.Text.Json;
using System.Text.RegularExpressions;
using Elastic.Clients.Elasticsearch;
using Elastic.Clients.Elasticsearch.Sql;
using Elastic.Transport;
using Elastic.Transport.Products.Elasticsearch;
using Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Dbt;
using Torlatro.Ingestion.Core.Provider.Providers.Sql;
using Serilog;

namespace Torlatro.Ingestion.Core.Provider.Providers.Elasticsearch;

/// <summary>
/// Elasticsearch provider that executes SQL queries via Elasticsearch SQL over REST API using the Elastic .NET client
/// </summary>
public sealed class ElasticsearchProvider : IDbDataProvider, IDisposable
{
    public const string Key = "core_elasticsearch";
    public const string Version = "1.0.0";
    private static readonly ILogger Logger = Log.ForContext<ElasticsearchProvider>();
    /// <summary>
    /// Quoted strings ("..." and '...', with doubled quotes as escapes) are matched as whole
    /// alternatives, so a FROM or WHERE inside a literal or quoted identifier is consumed there and
    /// never fills the named groups.
    /// </summary>
    private static readonly Regex QueryKeywordRegex = new(
        @"""(?:[^""]|"""")*""|'(?:[^']|'')*'|(?<from>\bFROM\b)|(?<trailing>\b(?:WHERE|GROUP\s+BY|HAVING|ORDER\s+BY|LIMIT)\b)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private readonly ElasticsearchConnectionOptions _connectionOptions;
    private ElasticsearchClient _client;
    private string _currentIndex;
    private bool _disposed;
    /// <summary>Replaces the transport's request invoker: taken from the container that builds the provider.</summary>
    private readonly IRequestInvoker _requestInvoker;

    public bool IterateDatabases => true;
    public DatabaseProviderSettings Settings { get; }

    public ElasticsearchProvider(
        ElasticsearchConnectionOptions connectionOptions,
        DatabaseProviderSettings settings,
        IRequestInvoker requestInvoker = null)
    {
        _connectionOptions = connectionOptions;
        Settings = settings;
        _requestInvoker = requestInvoker;
    }

    /// <summary>
    /// Test connection to Elasticsearch service
    /// </summary>
    public async Task TestConnection(CancellationToken ct)
    {
        await Open(ct);
        try
        {
            if (_client == null)
            {
                throw new InvalidOperationException("Elasticsearch client not initialized");
            }

            var pingResponse = await _client.PingAsync(ct);
            if (!pingResponse.IsValidResponse)
            {
                var serverError = pingResponse.ElasticsearchServerError;
                throw new Exception(
                    $"Elasticsearch ping failed: {serverError?.Error?.Reason ?? "Unknown error"}");
            }
        }
        finally
        {
            // Close also clears _currentIndex, so a TestConnection resets the index chosen by
            // ChangeDatabase.
            await Close();
        }
    }
    /// <summary>
    /// Opens an Elasticsearch connection using the configured endpoint and authentication options.
    /// </summary>
    /// <param name="ct">A cancellation token to cancel the connection attempt.</param>
    /// <returns>A task that represents the asynchronous open operation.</returns>
    public async Task Open(CancellationToken ct = default)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(ElasticsearchProvider));
        }

        var endpointUri = BuildEndpointUri();

        // The endpoint is validated before a client exists. If validation throws, _client keeps
        // its previous value.
        await SsrfGuard.ValidateAsync(endpointUri.AbsoluteUri, ct);

        // Each Open replaces the client; Close and Dispose only drop the reference.
        _client = new ElasticsearchClient(CreateClientSettings(endpointUri));
    }

    /// <summary>
    /// Closes the Elasticsearch connection and releases managed resources.
    /// </summary>
    /// <returns>A completed task once the connection has been closed.</returns>
    public Task Close()
    {
        _client = null;
        _currentIndex = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Releases all resources used by the Elasticsearch provider.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _client = null;
        _currentIndex = null;
        // After this, Open, ChangeDatabase and FetchQuery throw ObjectDisposedException; Close
        // does not check the flag.
        _disposed = true;
    }

    /// <summary>
    /// Changes the current index context for subsequent SQL queries.
    /// </summary>
    /// <param name="databaseName">The index name to execute queries against.</param>
    /// <returns>A completed task once the context has been updated.</returns>
    public Task ChangeDatabase(string databaseName)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(ElasticsearchProvider));
        }

        if (string.IsNullOrWhiteSpace(databaseName))
        {
            throw new ArgumentException("Index name cannot be null or empty", nameof(databaseName));
        }

        _currentIndex = databaseName;

        Logger.Debug("Elasticsearch: Changed current index to {IndexName}", _currentIndex);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Executes a SQL query using Elasticsearch SQL over REST API and processes the results using a streaming approach.
    /// If the query doesn't contain a FROM clause, the current index name will be automatically inserted.
    /// </summary>
    public async Task FetchQuery(string query, Func<object[], Task> setDataRow,
        Action<IReadOnlyCollection<JsonMetadataColumn>> setMetadata = null)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(ElasticsearchProvider));
        }

        if (_client == null)
        {
            throw new InvalidOperationException("Connection not opened");
        }

        if (string.IsNullOrWhiteSpace(query))
        {
            throw new ArgumentException("Query cannot be null or empty", nameof(query));
        }

        // Check if query contains FROM clause, if not and index is set, inject the index
        var effectiveQuery = PrepareQuery(query);

        Logger.Debug("Elasticsearch: Executing SQL query on index {IndexName}: {Query}",
            _currentIndex ?? "(not set)", effectiveQuery);

        // Execute initial query with page size from settings
        var response = await _client.Sql.QueryAsync(r => r
            .Query(effectiveQuery)
            .FetchSize(Settings.BatchSize));

        if (!response.IsValidResponse)
        {
            var serverError = response.ElasticsearchServerError;
            throw new Exception(
                $"Elasticsearch SQL query failed: {serverError?.Error?.Reason ?? "Unknown error"}");
        }

        // Set metadata from columns if provided (only from first page)
        if (setMetadata != null && response.Columns != null)
        {
            var metadata = response.Columns.Select((col, index) => new JsonMetadataColumn
            {
                ColumnId = index,
                ColumnName = col.Name,
                Type = MapElasticsearchType(col.Type),
                DbDataTypeName = col.Type
            }).ToList();

            setMetadata(metadata);
        }

        // Process first page of results
        await ProcessRows(response.Rows, setDataRow);

        // Handle cursor-based pagination - continue fetching while there's data
        var cursor = response.Cursor;
        // After a full read the cursor is empty, so the finally block only clears a cursor left
        // open by an exception from the server or from setDataRow.
        try
        {
            while (!string.IsNullOrEmpty(cursor))
            {
                var nextResponse = await _client.Sql.QueryAsync(r => r
                    .Cursor(cursor));

                if (!nextResponse.IsValidResponse)
                {
                    var serverError = nextResponse.ElasticsearchServerError;
                    throw new Exception(
                        $"Elasticsearch SQL cursor query failed: {serverError?.Error?.Reason ?? "Unknown error"}");
                }

                await ProcessRows(nextResponse.Rows, setDataRow);

                cursor = nextResponse.Cursor;
            }
        }
        finally
        {
            // Clear cursor before provider returns (ensuring cleanup even on error)
            if (!string.IsNullOrEmpty(cursor))
            {
                // A failed clear is only logged, so it cannot replace the exception that ended the
                // loop.
                try
                {
                    await _client.Sql.ClearCursorAsync(r => r
                        .Cursor(cursor));
                }
                catch (Exception ex)
                {
                    Logger.Warning(ex, "Elasticsearch: Failed to clear cursor");
                }
            }
        }
    }

    /// <summary>
    /// Prepares the query by adding FROM clause if needed and current index is set
    /// </summary>
    private string PrepareQuery(string query)
    {
        // If no index is set, just use the query as is
        if (string.IsNullOrWhiteSpace(_currentIndex))
        {
            // Without a current index the query is sent untrimmed and unchanged, even if it has no
            // FROM.
            return query;
        }

        var trimmedQuery = query.Trim();
        var clauseStartIndex = -1;

        // Matches run left to right. Any unquoted FROM leaves the query as written, apart from
        // trimming. Otherwise the first WHERE, GROUP BY, HAVING, ORDER BY or LIMIT marks where
        // FROM goes. With index logs, "SELECT a WHERE b > 1 LIMIT 5" becomes "SELECT a FROM "logs"
        // WHERE b > 1 LIMIT 5".
        foreach (Match match in QueryKeywordRegex.Matches(trimmedQuery))
        {
            if (match.Groups["from"].Success)
            {
                return trimmedQuery;
            }

            if (clauseStartIndex < 0 && match.Groups["trailing"].Success)
            {
                clauseStartIndex = match.Index;
            }
        }

        // Inner double quotes are doubled so the name stays one quoted identifier: my"idx becomes
        // "my""idx".
        var quotedIndex = _currentIndex.Replace("\"", "\"\"");

        if (clauseStartIndex >= 0)
        {
            var beforeClause = trimmedQuery.Substring(0, clauseStartIndex);
            var clause = trimmedQuery.Substring(clauseStartIndex);
            return $"{beforeClause.TrimEnd()} FROM \"{quotedIndex}\" {clause}";
        }

        // With no trailing clause, FROM goes at the end: "SELECT *" becomes "SELECT * FROM
        // "logs"".
        return trimmedQuery + $" FROM \"{quotedIndex}\"";
    }

    /// <summary>
    /// Processes a collection of SQL rows and sends them to the callback
    /// </summary>
    private static async Task ProcessRows(IReadOnlyCollection<SqlRow> rows, Func<object[], Task> setDataRow)
    {
        if (rows == null)
        {
            return;
        }

        foreach (var row in rows)
        {
            // A new array per row lets the callback keep it after the next row arrives.
            var rowData = new object[row.Count];
            for (var i = 0; i < row.Count; i++)
            {
                rowData[i] = ConvertSqlValue(row[i]);
            }

            await setDataRow(rowData);
        }
    }

    /// <summary>
    /// Converts SqlValue to CLR type
    /// </summary>
    private static object ConvertSqlValue(SqlValue sqlValue)
    {
        // Check if the SqlValue is default (empty/null)
        if (sqlValue.Equals(default(SqlValue)))
        {
            return null;
        }

        // Deserialize to JsonElement to extract the actual value
        var jsonElement = sqlValue.As<JsonElement>();
        
        // Extract value based on JSON element type
        return jsonElement.ValueKind switch
        {
            JsonValueKind.String => jsonElement.GetString(),
            JsonValueKind.Number => jsonElement.TryGetInt64(out var longValue) ? longValue : (object)jsonElement.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            _ => jsonElement.GetRawText()
        };
    }

    /// <summary>
    /// Maps Elasticsearch type name to .NET Type for metadata
    /// </summary>
    private static Type MapElasticsearchType(string esType)
    {
        // A null or unrecognised type name falls back to string.
        return esType?.ToLowerInvariant() switch
        {
            "text" => typeof(string),
            "keyword" => typeof(string),
            "long" => typeof(long),
            "integer" => typeof(int),
            "short" => typeof(short),
            "byte" => typeof(byte),
            "double" => typeof(double),
            "float" => typeof(float),
            "half_float" => typeof(float),
            "scaled_float" => typeof(double),
            "boolean" => typeof(bool),
            "date" => typeof(DateTime),
            "datetime" => typeof(DateTime),
            "ip" => typeof(string),
            "binary" => typeof(byte[]),
            "null" => typeof(object),
            _ => typeof(string) // Default fallback
        };
    }

    /// <summary>
    /// Builds the endpoint URI from connection options.
    /// </summary>
    private Uri BuildEndpointUri()
    {
        if (!string.IsNullOrWhiteSpace(_connectionOptions.Url))
        {
            // Url wins over Host, Port and UseSsl.
            return new Uri(_connectionOptions.Url);
        }

        if (!string.IsNullOrWhiteSpace(_connectionOptions.Host))
        {
            var scheme = _connectionOptions.UseSsl ? "https" : "http";
            return new Uri($"{scheme}://{_connectionOptions.Host}:{_connectionOptions.Port}");
        }

        throw new InvalidOperationException("Either Url or Host must be provided");
    }

    /// <summary>
    /// Creates client settings based on connection options.
    /// </summary>
    private ElasticsearchClientSettings CreateClientSettings(Uri uri)
    {
        // A custom invoker can only be passed together with an explicit single-node pool.
        var settings = _requestInvoker is null
            ? new ElasticsearchClientSettings(uri)
            : new ElasticsearchClientSettings(new SingleNodePool(uri), _requestInvoker);

        // An API key takes precedence. Basic auth applies only when both username and password are
        // non-blank; otherwise requests carry no credentials.
        if (!string.IsNullOrWhiteSpace(_connectionOptions.ApiKey))
        {
            // API key authentication
            settings = settings.Authentication(new ApiKey(_connectionOptions.ApiKey));
        }
        else if (!string.IsNullOrWhiteSpace(_connectionOptions.Username) &&
                 !string.IsNullOrWhiteSpace(_connectionOptions.Password))
        {
            // Basic authentication
            settings = settings.Authentication(new BasicAuthentication(
                _connectionOptions.Username,
                _connectionOptions.Password));
        }

        // Configure certificate validation
        if (!_connectionOptions.ValidateCertificate)
        {
            settings = settings.ServerCertificateValidationCallback(
                (sender, certificate, chain, sslPolicyErrors) => true);
        }

        return settings;
    }
}
