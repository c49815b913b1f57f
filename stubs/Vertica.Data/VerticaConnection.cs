// Replacement for the Vertica.Data package: a Vertica connection handing on to an Npgsql connection (Vertica
// speaks a PostgreSQL-family wire protocol). The Vertica connection-string keywords are turned into Npgsql's.
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using Npgsql;

namespace Vertica.Data.VerticaClient;

public sealed class VerticaConnection : DbConnection
{
    private static readonly Dictionary<string, string> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Host"] = "Host",
        ["Port"] = "Port",
        ["User"] = "Username",
        ["Password"] = "Password",
        ["Database"] = "Database",
        ["ConnectionTimeout"] = "Timeout",
        ["SSLMode"] = "SSL Mode",
        ["Label"] = "Application Name",
    };

    private readonly NpgsqlConnection _inner;

    public VerticaConnection(string connectionString)
    {
        _inner = new NpgsqlConnection(ToNpgsql(connectionString));
    }

    private static string ToNpgsql(string connectionString)
    {
        var vertica = new DbConnectionStringBuilder { ConnectionString = connectionString };
        var npgsql = new NpgsqlConnectionStringBuilder();

        foreach (string key in vertica.Keys)
        {
            // Keywords outside this table throw here, while the Vertica provider accepts more of
            // them.
            if (!Keywords.TryGetValue(key, out var npgsqlKey))
                throw new ArgumentException($"Keyword not supported: '{key}'");

            npgsql[npgsqlKey] = vertica[key];
        }

        return npgsql.ConnectionString;
    }

    [AllowNull]
    public override string ConnectionString
    {
        get => _inner.ConnectionString;
        set => _inner.ConnectionString = ToNpgsql(value ?? string.Empty);
    }

    public override string Database => _inner.Database;
    public override string DataSource => _inner.DataSource;
    public override string ServerVersion => _inner.ServerVersion;
    public override ConnectionState State => _inner.State;

    public override void ChangeDatabase(string databaseName) => _inner.ChangeDatabase(databaseName);
    public override void Open() => _inner.Open();
    public override Task OpenAsync(CancellationToken cancellationToken) => _inner.OpenAsync(cancellationToken);
    public override void Close() => _inner.Close();
    public override Task CloseAsync() => _inner.CloseAsync();

    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) =>
        new VerticaTransaction(this, _inner.BeginTransaction(isolationLevel));

    protected override DbCommand CreateDbCommand() => new VerticaCommand(this, _inner.CreateCommand());

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _inner.Dispose();
        base.Dispose(disposing);
    }

    public override ValueTask DisposeAsync() => _inner.DisposeAsync();
}
