/*
 * Connects to ClickHouse over HTTP through ClickHouse.Driver, tests the connection, lists the
 * server's tenant databases as dropdown options and streams the rows of caller-supplied queries.
 * Open builds one data source lazily from the connection options, then opens a connection into the
 * shared _connection field that every query method uses. FetchQuery and ChangeDatabase expect an
 * earlier Open and leave the connection open. TestConnection and GetOptions open and close it
 * themselves. The connection string turns sessions on, so a USE from ChangeDatabase carries over
 * to later queries on the same connection.
 */
using System.Data;
using System.Text;
using ClickHouse.Driver.ADO;
using Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Dbt;
using Torlatro.Ingestion.Core.Provider.Providers.Sql;

namespace Torlatro.Ingestion.Core.Provider.Providers.Clickhouse;

public class ClickhouseProvider(
    ClickhouseProviderConnectionOptions connectionOptions,
    DatabaseProviderSettings settings,
    HttpMessageHandler? handler = null)
    : IDbDataProvider, IProvideOptions, IAsyncDisposable
{
    public const string Key = "core_clickhouse";

    /// <summary>
    ///     Contract version of the provider and of the metadata it writes - see
    ///     <see cref="Torlatro.Ingestion.Core.Provider.Providers.Common.ProviderVersions" />
    /// </summary>
    public const string Version = "1.0.0";

    /// <summary>
    /// Built on the first Open and reused by later ones; only DisposeAsync releases it, while Close
    /// drops just the connection.
    /// </summary>
    private ClickHouseDataSource? _dataSource;
    /// <summary>
    /// Replaced on every Open and cleared by Close; null means no usable connection, which the
    /// query methods reject.
    /// </summary>
    private ClickHouseConnection? _connection;
    private const string TestQuery = "SELECT 1";
    /// <summary>
    /// Used whenever Port is blank, whatever protocol the host names.
    /// </summary>
    private const string DefaultPort = "443";

    /// <summary>
    ///     One extraction per database rather than one for the whole service. The populator pairs
    ///     each with the database whose connection the adapter opens, so a system table's columns
    ///     land on the objects of the database they describe
    /// </summary>
    public bool IterateDatabases => true;

    public DatabaseProviderSettings Settings { get; } = settings;

    /// <summary>Connects with the configured credentials and runs a trivial scalar query</summary>
    public async Task TestConnection(CancellationToken ct)
    {
        // Open always assigns a newly opened connection from the data source, so the test runs on
        // that one.
        await Open(ct);
        if (_connection == null)
        {
            throw new InvalidOperationException("Connection not opened");
        }

        await using var cmd = _connection.CreateCommand();
        cmd.CommandText = TestQuery;
        var result = await cmd.ExecuteScalarAsync(ct);
        // Convert.ToInt32 accepts whichever numeric type the driver returns for the literal 1, so
        // the check does not depend on that type.
        if (result == null || Convert.ToInt32(result) != 1)
        {
            // should never get here
            throw new Exception("ClickHouse test query failed – unexpected result.");
        }

        await Close();
    }

    /// <summary>
    ///     Streams every row of a caller-supplied query, passing column metadata before the first row
    /// </summary>
    public async Task FetchQuery(string query, Func<object?[], Task> setDataRow,
        Action<IReadOnlyCollection<JsonMetadataColumn>>? setMetadata = null)
    {
        if (_connection == null)
        {
            throw new InvalidOperationException("Connection not opened");
        }

        if (string.IsNullOrWhiteSpace(query))
        {
            throw new ArgumentException("Query cannot be null or empty", nameof(query));
        }

        await using var cmd = _connection.CreateCommand();
        cmd.CommandText = query;
        await using var reader = await cmd.ExecuteReaderAsync();
        if (setMetadata != null)
        {
            // Metadata is sent once, before any row, and ColumnId is the zero-based ordinal that
            // the row arrays below use.
            var columns = new JsonMetadataColumn[reader.FieldCount];
            for (var i = 0; i < reader.FieldCount; i++)
            {
                columns[i] = new JsonMetadataColumn
                {
                    ColumnId = i,
                    ColumnName = reader.GetName(i),
                    Type = reader.GetFieldType(i),
                    DbDataTypeName = reader.GetDataTypeName(i)
                };
            }

            setMetadata(columns);
        }

        while (await reader.ReadAsync())
        {
            // Each row gets a new array, so setDataRow may keep it after returning; database NULLs
            // arrive as null rather than DBNull.
            var values = new object?[reader.FieldCount];
            for (var i = 0; i < reader.FieldCount; i++)
            {
                values[i] = await reader.IsDBNullAsync(i) ? null : reader.GetValue(i);
            }

            await setDataRow(values);
        }
    }

    /// <summary>Switches the open connection to the named database</summary>
    public async Task ChangeDatabase(string databaseName)
    {
        if (_connection == null)
        {
            throw new InvalidOperationException("Connection not opened - could not change database");
        }

        if (string.IsNullOrWhiteSpace(databaseName))
        {
            throw new ArgumentException("Database name cannot be null or empty", nameof(databaseName));
        }

        try
        {
            await using var cmd = _connection.CreateCommand();
            // For a database named my`db the statement is USE `my``db`, so the inner backtick
            // cannot close the identifier early.
            cmd.CommandText = BuildUseStatement(databaseName);
            await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            // Any driver failure is rewrapped with the database name, and the original stays as
            // the inner exception.
            throw new InvalidOperationException($"Failed to change database to '{databaseName}'.", ex);
        }
    }

    /// <summary>
    ///     Quotes the identifier with backticks for ClickHouse's <c>USE</c>, doubling any backtick
    ///     inside the name
    /// </summary>
    public static string BuildUseStatement(string databaseName) =>
        "USE `" + databaseName.Replace("`", "``") + "`";

    public IReadOnlyCollection<string> OptionSources => ["sql.databases"];

    public async Task<IReadOnlyList<ProviderOption>> GetOptions(
        string source,
        IReadOnlyDictionary<string, string> parameters,
        CancellationToken ct)
    {
        // Only one source is served; any other key is a not-found error.
        if (source != "sql.databases")
        {
            throw new Shared.Exceptions.NotFoundException($"Unknown option source '{source}'");
        }

        ct.ThrowIfCancellationRequested();

        var options = new List<ProviderOption>();
        try
        {
            // Open assigns _connection, which the null-forgiving access below relies on. The
            // finally Close clears it again, so this method leaves no connection open, even on
            // failure.
            await Open(ct);
            await using var command = _connection!.CreateCommand();
            command.CommandText = ListOptionsSql;
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // Null and empty names are skipped, so a row without a usable name produces no
                // option.
                var name = reader.GetValue(0)?.ToString();
                if (!string.IsNullOrEmpty(name))
                {
                    options.Add(SqlOptionSources.ToOption(name));
                }
            }
        }
        catch (Exception) when (ct.IsCancellationRequested)
        {
            // While the token is cancelled, whatever the driver threw is reported as an
            // OperationCanceledException for that token, so callers see one cancellation type.
            throw new OperationCanceledException(ct);
        }
        finally
        {
            await Close();
        }

        return SqlOptionSources.ToOptions(options);
    }

    /// <summary>
    ///     The tenant's databases and nothing else: <c>system</c> is the server's own, and
    ///     <c>information_schema</c> a compatibility view over it
    /// </summary>
    public const string ListOptionsSql =
        "SELECT name FROM system.databases " +
        "WHERE name NOT IN ('system','INFORMATION_SCHEMA','information_schema') " +
        "ORDER BY name";

    public async Task Open(CancellationToken ct = default)
    {
        if (_dataSource == null)
        {
            // A supplied handler is wrapped with disposeHandler false, so disposing the HttpClient
            // leaves the handler to its owner; without a handler, no HttpClient is set.
            var settings = new ClickHouseClientSettings(SetConnectionString()) { HttpClient = handler is null ? null : new HttpClient(handler, false) };
            _dataSource = new ClickHouseDataSource(settings);
        }

        // Each call opens another connection from the same data source and overwrites the field.
        _connection = await _dataSource.OpenConnectionAsync(ct);
    }

    private string SetConnectionString()
    {
        var sb = new StringBuilder();
        string? protocol = null;
        if (!string.IsNullOrWhiteSpace(connectionOptions.Host))
        {
            if (connectionOptions.Host.StartsWith("http"))
            {
                connectionOptions.Host = connectionOptions.Host.Replace("http://", "");
                protocol = "http";
            }

            if (connectionOptions.Host.StartsWith("https"))
            {
                connectionOptions.Host = connectionOptions.Host.Replace("https://", "");
                protocol = "https";
            }

            sb.Append($"Host={connectionOptions.Host};");
            if (!string.IsNullOrWhiteSpace(protocol))
            {
                sb.Append($"Protocol={protocol};");
            }
        }

        // The port is passed on as text, without parsing; a blank value falls back to DefaultPort.
        if (!string.IsNullOrWhiteSpace(connectionOptions.Port))
        {
            sb.Append($"Port={connectionOptions.Port};");
        }
        else
        {
            sb.Append($"Port={DefaultPort};");
        }

        if (!string.IsNullOrWhiteSpace(connectionOptions.Username))
        {
            // AppendKeyValuePair quotes the value where needed, as it does for the password below.
            System.Data.Common.DbConnectionStringBuilder.AppendKeyValuePair(sb, "Username", connectionOptions.Username);
            sb.Append(';');
        }

        if (!string.IsNullOrWhiteSpace(connectionOptions.Password))
        {
            // Quoted where needed, so a password holding ';' or '=' stays one value.
            System.Data.Common.DbConnectionStringBuilder.AppendKeyValuePair(sb, "Password", connectionOptions.Password);
            sb.Append(';');
        }

        // ClickHouse keeps a USE only within a session, so ChangeDatabase needs one.
        sb.Append("UseSession=true;");
        return sb.ToString();
    }

    public Task Close()
    {
        // Only the connection is closed; the data source stays for the next Open.
        _connection?.Close();
        _connection = null;
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        // The connection is disposed first, then the data source it came from; both fields are
        // nulled, so a repeat call does nothing.
        if (_connection != null)
        {
            await _connection.DisposeAsync();
            _connection = null;
        }

        if (_dataSource != null)
        {
            await _dataSource.DisposeAsync();
            _dataSource = null;
        }
    }
}
