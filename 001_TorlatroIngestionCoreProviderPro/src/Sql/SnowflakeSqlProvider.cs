/*
 * A Snowflake SQL provider that opens connections from the options' connection string, gives every
 * command the configured query timeout, and answers option lookups. GetOptions serves the
 * Databases source from SHOW DATABASES. It serves the Schemas source from SHOW SCHEMAS for a
 * database taken from the parameters, and any other source raises NotFoundException. ListNames
 * does the fetching: it opens a connection, runs the SHOW statement through FetchQueryCancellable,
 * locates the name column in the column callback, collects the non-empty names and always closes
 * the connection.
 */
using System.Data.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Exceptions;
using Snowflake.Data.Client;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

/// <summary>
/// Provider for Snowflake; it lists databases and their schemas through SHOW commands.
/// </summary>
public sealed class SnowflakeSqlProvider : SqlAbstractProvider<SnowflakeDbConnection, SnowflakeDbDataReader, SnowflakeDbTransaction>, IProvideOptions
{
    public const string Key = "core_snowflake";
    public const string Version = "1.0.0";

    private readonly SnowflakeProviderConnectionOptions _connectionOptions;

    public SnowflakeSqlProvider(SnowflakeProviderConnectionOptions connectionOptions, DatabaseProviderSettings settings)
    {
        _connectionOptions = connectionOptions;
        Settings = settings;
    }

    public override DatabaseProviderSettings Settings { get; }

    public IReadOnlyCollection<string> OptionSources => SnowflakeOptionSources.All;

    public async Task<IReadOnlyList<ProviderOption>> GetOptions(string source,
        IReadOnlyDictionary<string, string> parameters, CancellationToken ct)
    {
        // The databases listing reads no parameters; the names go to ToDatabaseOptions in the
        // order they were read.
        if (source == SnowflakeOptionSources.Databases)
            return SnowflakeOptionSources.ToDatabaseOptions(await ListNames(SnowflakeOptionSources.ShowDatabasesSql, ct));

        if (source != SnowflakeOptionSources.Schemas)
            throw new NotFoundException($"Unknown option source '{source}'");

        // SHOW SCHEMAS names its database, so the listing needs no database switch.
        var database = SqlOptionSources.RequireDatabase(parameters);
        return SnowflakeOptionSources.ToSchemaOptions(database, await ListNames(SnowflakeOptionSources.ShowSchemasSql(database), ct));
    }

    /// <summary>
    /// SHOW output has the name in no fixed position, so its index is taken from the column
    /// callback before any row is read.
    /// </summary>
    private async Task<List<string>> ListNames(string showSql, CancellationToken ct)
    {
        var names = new List<string>();
        // The sentinel -1 is replaced by the column callback before the row callback reads any
        // row. If no column matches NameColumn, First throws InvalidOperationException and nothing
        // is listed.
        var nameIndex = -1;

        // A request that is already cancelled stops here, before a connection is opened.
        ct.ThrowIfCancellationRequested();
        try
        {
            try
            {
                await Open(ct);
                await FetchQueryCancellable(showSql, row =>
                    {
                        var name = row[nameIndex]?.ToString();
                        // Null values and DBNull, whose ToString is empty, are both dropped, so
                        // only real names reach the list.
                        if (!string.IsNullOrEmpty(name))
                            names.Add(name);
                        return Task.CompletedTask;
                    },
                    columns => nameIndex = columns.First(column => string.Equals(column.ColumnName,
                        SnowflakeOptionSources.NameColumn, StringComparison.OrdinalIgnoreCase)).ColumnId, ct);
            }
            finally
            {
                // Runs whether the fetch succeeded or threw, so a failed listing does not leave
                // the connection open.
                await Close();
            }
        }
        catch (Exception) when (ct.IsCancellationRequested)
        {
            // Any failure that happens while cancellation is requested is turned into an
            // OperationCanceledException carrying ct, so callers see a cancellation rather than
            // the driver's error.
            throw new OperationCanceledException(ct);
        }

        return names;
    }

    protected override async Task<SnowflakeDbConnection> OpenConnection(CancellationToken ct)
    {
        var connection = new SnowflakeDbConnection(_connectionOptions.BuildConnectionString());

        try
        {
            await connection.OpenAsync(ct);
        }
        catch (Exception e)
        {
            // The new message carries the failure's text and up to two levels of inner messages; a
            // missing level adds empty text.
            throw new Exception(
                $"Cannot open connection to Snowflake: {e.Message} {e.InnerException?.Message} {e.InnerException?.InnerException?.Message}");
        }

        return connection;
    }

    protected override DbCommand CreateCommand()
    {
        var command = base.CreateCommand();
        // QueryTimeoutSec from the options becomes the timeout of every command this provider
        // creates.
        command.CommandTimeout = _connectionOptions.QueryTimeoutSec;
        return command;
    }
}
