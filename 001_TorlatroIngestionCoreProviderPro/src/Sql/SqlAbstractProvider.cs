/*
 * Base for ADO.NET-style providers that share one connection, plus an optional transaction and
 * reader, across a call sequence of Open, queries and Close. Queries stream rows as object arrays,
 * with database nulls left as null, to a caller-supplied async callback, optionally reporting
 * column metadata first. GetMappedOptions wraps a full open, optional database switch, fetch and
 * close cycle to build picker options, turning any failure after cancellation into
 * OperationCanceledException. Closing commits and disposes any transaction before closing the
 * connection.
 */
using System.Data;
using System.Data.Common;
using Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Dbt;
using Torlatro.Ingestion.Shared.Exceptions;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

public abstract class SqlAbstractProvider<TConnection, TDataReader, TTransaction> : IDbDataProvider
    where TConnection : DbConnection
    where TDataReader : DbDataReader
    where TTransaction : DbTransaction
{
    /// <summary>
    /// These stay null until Open or a derived class assigns them; CheckConnection guards query
    /// paths against an unopened connection.
    /// </summary>
    protected TConnection Connection = null!;
    protected TDataReader Reader = null!;
    protected TTransaction Transaction = null!;
    public abstract DatabaseProviderSettings Settings { get; }
    protected abstract Task<TConnection> OpenConnection(CancellationToken ct);

    public virtual bool IterateDatabases => true;

    public virtual async Task Open(CancellationToken ct = default)
    {
        try
        {
            // The subclass supplies the opened connection; any failure is rethrown with the
            // message chain flattened to two inner levels.
            Connection = await OpenConnection(ct);
        }
        catch (Exception e)
        {
            throw new Exception(
                $"Cannot open connection to {typeof(TConnection)} : {e.Message} : {e.InnerException?.Message} : {e.InnerException?.InnerException?.Message}");
        }
    }

    public Task Close()
    {
        return CloseConnection();
    }

    /// <summary>
    /// The reader is handed to the caller and is not kept in the Reader field; the command runs
    /// inside the current Transaction, if any.
    /// </summary>
    public async Task<DbDataReader> GetReader(string query)
    {
        CheckConnection();
        var command = CreateCommand();
        command.Transaction = Transaction;
        command.CommandText = query;
        return (TDataReader)await command.ExecuteReaderAsync();
    }

    public virtual Task FetchQuery(string query, Func<object[], Task> setDataRow,
        Action<IReadOnlyCollection<JsonMetadataColumn>>? setMetadata = null) =>
        FetchQueryCancellable(query, setDataRow, setMetadata, CancellationToken.None);

    protected async Task FetchQueryCancellable(string query, Func<object[], Task> setDataRow,
        Action<IReadOnlyCollection<JsonMetadataColumn>>? setMetadata, CancellationToken ct)
    {
        CheckConnection();
        await using var command = CreateCommand();
        command.Transaction = Transaction;
        command.CommandText = query;
        await using var reader = await command.ExecuteReaderAsync(ct);
        // Metadata is reported before the first row, so consumers can set up columns before data
        // arrives.
        setMetadata?.Invoke(GetMetadataColumns(reader));
        await foreach (var row in EnumerateReader(reader, ct))
        {
            // Cancellation is checked between rows as well as inside ReadAsync, so a slow callback
            // still stops at the next row.
            ct.ThrowIfCancellationRequested();
            await setDataRow(row);
        }
    }

    /// <summary>
    /// Runs a "list names" query and projects each row's first column to an option;
    /// failures after the token was cancelled surface as OperationCanceledException.
    /// </summary>
    protected Task<IReadOnlyList<ProviderOption>> GetNameOptions(string source,
        string expectedSource, string listSql, CancellationToken ct) =>
        GetMappedOptions(source, expectedSource, listSql, row =>
        {
            var name = row[0]?.ToString();
            return string.IsNullOrEmpty(name)
                ? null
                : SqlOptionSources.ToOption(name);
        }, ct);

    protected async Task<IReadOnlyList<ProviderOption>> GetMappedOptions(string source, string expectedSource,
        string listSql, Func<object[], ProviderOption?> mapRow, CancellationToken ct, string? database = null)
    {
        // The source check runs before any connection is opened, so an unknown source costs no
        // round trip.
        if (source != expectedSource)
            throw new NotFoundException($"Unknown option source '{source}'");
        var options = new List<ProviderOption>();

        ct.ThrowIfCancellationRequested();
        try
        {
            try
            {
                await Open(ct);
                if (database is not null)
                    await ChangeDatabase(database, ct);

                // Rows for which mapRow returns null are skipped; no metadata callback is passed.
                await FetchQueryCancellable(listSql, row =>
                {
                    var option = mapRow(row);
                    if (option is not null) options.Add(option);
                    return Task.CompletedTask;
                }, null, ct);
            }
            finally
            {
                // The connection is closed whether the fetch succeeds or fails.
                await Close();
            }
        }
        catch (Exception) when (ct.IsCancellationRequested)
        {
            throw new OperationCanceledException(ct);
        }

        // Duplicate values are collapsed with an ordinal comparison and the result is sorted
        // ignoring case.
        return SqlOptionSources.ToOptions(options);
    }

    /// <summary>
    /// The token is not forwarded by default; overrides can honour it.
    /// </summary>
    protected internal virtual Task ChangeDatabase(string databaseName, CancellationToken ct) =>
        ChangeDatabase(databaseName);

    public virtual async Task ChangeDatabase(string databaseName)
    {
        CheckConnection();
        try
        {
            await Connection.ChangeDatabaseAsync(databaseName);
        }
        catch (Exception e)
        {
            throw new Exception(
                $"Cannot change database to [{databaseName}]: {e.Message} : {e.InnerException?.Message} : {e.InnerException?.InnerException?.Message}");
        }
    }

    protected virtual DbCommand CreateCommand() =>
        Connection.CreateCommand();

    /// <summary>
    /// Closes the reader, then commits and disposes any open transaction; commit defaults to true.
    /// </summary>
    private async Task CloseReader(bool commit = true)
    {
        if (Reader is not null && !Reader.IsClosed)
        {
            await Reader.CloseAsync();
            await Reader.DisposeAsync();
            Reader = null!;
        }

        if (Transaction is not null)
        {
            // Dispose failures are swallowed. A commit failure propagates after the transaction
            // is released, and closing still carries on to the connection.
            try
            {
                if (commit)
                    await Transaction.CommitAsync();
            }
            finally
            {
                try
                {
                    await Transaction.DisposeAsync();
                }
                catch (Exception)
                {
                    // Ignore
                }

                Transaction = null!;
            }
        }
    }

    private async Task CloseConnection()
    {
        try
        {
            // The connection is closed and disposed even if the commit in CloseReader throws.
            await CloseReader();
        }
        finally
        {
            if (Connection is not null)
            {
                await Connection.CloseAsync();
                await Connection.DisposeAsync();
            }
        }
    }

    protected void CheckConnection()
    {
        // Only Closed and Broken are rejected; Open, Connecting and the executing states pass.
        if (Connection is null || Connection.State == ConnectionState.Closed ||
            Connection.State == ConnectionState.Broken)
            throw new Exception("MS SQL Data Connection is closed");
    }

    /// <summary>
    /// Opens and closes a connection; an Open failure surfaces as the wrapped exception from Open.
    /// </summary>
    public async Task TestConnection(CancellationToken ct)
    {
        await Open(ct);
        await Close();
    }

    protected static IAsyncEnumerable<object[]> EnumerateReader(DbDataReader reader) =>
        EnumerateReader(reader, CancellationToken.None);

    protected static async IAsyncEnumerable<object[]> EnumerateReader(DbDataReader reader,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken ct)
    {
        while (await reader.ReadAsync(ct))
        {
            // A fresh array is allocated per row, so callers may keep rows after the next read.
            var values = new object[reader.FieldCount];
            for (var i = 0; i < reader.FieldCount; i++)
            {
                // Database null columns keep the array default of null, e.g. a row (5, NULL, "x")
                // yields [5, null, "x"].
                if (reader.IsDBNull(i)) continue;
                var value = reader.GetValue(i);
                values[i] = value;
            }

            yield return values;
        }
    }

    protected static IReadOnlyCollection<JsonMetadataColumn> GetMetadataColumns(IDataRecord reader)
    {
        // One entry per column in ordinal order, with the CLR type and the provider's type name
        // side by side.
        return Enumerable.Range(0, reader.FieldCount).Select(i => new JsonMetadataColumn
        {
            ColumnId = i,
            ColumnName = reader.GetName(i),
            Type = reader.GetFieldType(i),
            DbDataTypeName = reader.GetDataTypeName(i),
        }).ToList();
    }
}
