// Stand-in for the Neo4j.Driver package: driver, session, result cursor and record, over InProcessGraph.
namespace Neo4j.Driver;

public interface IDriver : IAsyncDisposable
{
    Task VerifyConnectivityAsync();
    IAsyncSession AsyncSession();
    IAsyncSession AsyncSession(Action<SessionConfigBuilder> action);
}

public interface IAsyncSession : IAsyncDisposable
{
    Task<IResultCursor> RunAsync(string query);
}

public interface IResultCursor : IAsyncEnumerable<IRecord>
{
    Task<string[]> KeysAsync();
}

public interface IRecord
{
    IReadOnlyDictionary<string, object> Values { get; }
}

public sealed class SessionConfigBuilder
{
    /// <summary>
    /// Without WithDatabase this stub uses the graph named neo4j, while the real driver uses the
    /// server's default database.
    /// </summary>
    internal string Database { get; private set; } = "neo4j";

    public SessionConfigBuilder WithDatabase(string database)
    {
        Database = database;
        return this;
    }
}

internal sealed class InProcessDriver(string host) : IDriver
{
    private bool _disposed;

    /// <summary>
    /// No server is reached, so this succeeds unless the driver is disposed, whereas Neo4j.Driver
    /// fails when the server cannot be reached.
    /// </summary>
    public Task VerifyConnectivityAsync()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return Task.CompletedTask;
    }

    public IAsyncSession AsyncSession() => AsyncSession(_ => { });

    public IAsyncSession AsyncSession(Action<SessionConfigBuilder> action)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var config = new SessionConfigBuilder();
        action(config);
        return new InProcessSession(InProcessGraph.For(host, config.Database));
    }

    public ValueTask DisposeAsync()
    {
        _disposed = true;
        return ValueTask.CompletedTask;
    }
}

internal sealed class InProcessSession(InProcessGraph graph) : IAsyncSession
{
    public Task<IResultCursor> RunAsync(string query)
    {
        var (keys, records) = graph.Run(query);
        return Task.FromResult<IResultCursor>(new ResultCursor(keys, records));
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

internal sealed class ResultCursor(string[] keys, IReadOnlyList<IRecord> records) : IResultCursor
{
    public Task<string[]> KeysAsync() => Task.FromResult(keys);

    public async IAsyncEnumerator<IRecord> GetAsyncEnumerator(CancellationToken cancellationToken = default)
    {
        foreach (var record in records)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return record;
        }

        await Task.CompletedTask;
    }
}

internal sealed class Record(IReadOnlyDictionary<string, object> values) : IRecord
{
    public IReadOnlyDictionary<string, object> Values { get; } = values;
}
