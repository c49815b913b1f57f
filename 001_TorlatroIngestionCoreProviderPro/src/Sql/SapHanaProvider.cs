/*
 * Connects to SAP HANA, lists its schemas as options, and substitutes the configured schemas into
 * query text. Open builds a fresh HanaConnection from the options and stores it in one field.
 * GetReader runs a query on that stored connection, and Close disposes it. GetOptions opens, reads
 * and closes within a single call.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Exceptions;
using Torlatro.Ingestion.Shared.Query;
using Sap.Data.Hana;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

public class SapHanaProvider : IProvider, IProvideOptions
{
    public const string Key = "core_sap_hana";
    public const string Version = "1.0.0";
    private readonly SapHanaProviderConnectionOptions _connectionOptions;
    /// <summary>
    /// Null until Open runs. Each Open replaces it with a new connection.
    /// </summary>
    private HanaConnection _connection;
    /// <summary>
    /// Placeholder token in query text that ProcessTransformation replaces with the quoted schema
    /// list.
    /// </summary>
    private const string ConstPrefix = "__##SCHEMAS##__";

    public SapHanaProvider(SapHanaProviderConnectionOptions connectionOptions, SapHanaProviderSettings settings)
    {
        _connectionOptions = connectionOptions;
        Settings = settings;
    }

    public SapHanaProviderSettings Settings { get; }

    public async Task Open(CancellationToken ct = default)
    {
        StringBuilder builder = new();
        var filteredProperties = _connectionOptions.GetConnectionStringProperties();

        foreach (var property in filteredProperties)
        {
            // Values are quoted as needed, so a value holding ';' or '=' stays within its
            // property.
            DbConnectionStringBuilder.AppendKeyValuePair(builder, property.Key, property.Value);
        }

        var connectionString = builder.ToString();

        _connection = new HanaConnection(connectionString);

        await _connection.OpenAsync(ct);
    }

    /// <summary>
    /// Any failure, including cancellation, is rethrown as a plain Exception carrying up to two
    /// inner messages.
    /// </summary>
    public async Task TestConnection(CancellationToken ct)
    {
        try
        {
            await Open(ct);
        }
        catch (Exception hanaEx)
        {
            throw new Exception($"Cannot open connection to SapHana: {hanaEx.Message} {hanaEx.InnerException?.Message} {hanaEx.InnerException?.InnerException?.Message}");
        }
    }

    /// <summary>
    /// Requires a prior Open. Otherwise it throws before any command is created.
    /// </summary>
    public async Task<HanaDataReader> GetReader(string query)
    {
        if (_connection == null)
            throw new NullReferenceException("SapHana connection is null");

        HanaCommand? command = null;

        try
        {
            command = _connection.CreateCommand();
            command.CommandText = query;

            var reader = await command.ExecuteReaderAsync();

            return (HanaDataReader)reader;
        }
        finally
        {
            if (command is not null)
                await command.DisposeAsync();
        }
    }

    /// <summary>
    /// Column 0 is the schema name and column 1 is HAS_PRIVILEGES, read by MapOptionRow.
    /// </summary>
    public const string ListOptionsSql = "SELECT SCHEMA_NAME, HAS_PRIVILEGES FROM SYS.SCHEMAS ORDER BY SCHEMA_NAME";

    public IReadOnlyCollection<string> OptionSources => ["sql.schemas"];

    public async Task<IReadOnlyList<ProviderOption>> GetOptions(
        string source,
        IReadOnlyDictionary<string, string> parameters,
        CancellationToken ct)
    {
        if (source != "sql.schemas")
            throw new NotFoundException($"Unknown option source '{source}'");

        // Checked before opening, so a cancelled request never touches the server.
        ct.ThrowIfCancellationRequested();

        var options = new List<ProviderOption>();

        try
        {
            await Open(ct);

            await using var command = _connection.CreateCommand();
            command.CommandText = ListOptionsSql;

            await using var reader = await command.ExecuteReaderAsync(ct);

            while (await reader.ReadAsync(ct))
            {
                var row = new object?[reader.FieldCount];
                reader.GetValues(row);

                var option = MapOptionRow(row);
                if (option is not null)
                    options.Add(option);
            }
        }
        catch (Exception) when (ct.IsCancellationRequested)
        {
            // Any error raised while cancellation is pending is reported as cancellation rather
            // than as the underlying driver error.
            throw new OperationCanceledException(ct);
        }
        finally
        {
            // Runs on success and on failure, so each listing leaves the connection disposed.
            Close();
        }

        return SqlOptionSources.ToOptions(options);
    }

    /// <summary>
    /// Rows without a name are skipped. A false privilege column marks the schema noAccess.
    /// </summary>
    public static ProviderOption? MapOptionRow(object?[] row)
    {
        var name = row[0]?.ToString();
        if (string.IsNullOrEmpty(name))
            return null;

        if (!SqlOptionSources.IsTrue(row[1]))
            return SqlOptionSources.ToOption(name, "noAccess", null);

        return SqlOptionSources.ToOption(name, null, null);
    }

    /// <summary>
    /// HANA SQL string literals are single-quoted and embedded quotes are doubled.
    /// </summary>
    public static string BuildSchemaList(IEnumerable<string> schemas)
        => string.Join(", ", schemas.Select(x => "'" + x.Replace("'", "''") + "'"));

    /// <summary>
    /// For example, Schemas ["A", "O'B"] turns every __##SCHEMAS##__ into 'A', 'O''B'. An empty
    /// selection throws rather than leaving the placeholder in place.
    /// </summary>
    public string ProcessTransformation(QueryRequest query)
    {
        if (Settings.Schemas.Count == 0)
            throw new ArgumentException("No schemas given.");

        string connectionString = BuildSchemaList(Settings.Schemas);

        return query.Query.Replace(ConstPrefix, connectionString);
    }

    public void Close()
    {
        _connection?.Dispose();
    }
}
