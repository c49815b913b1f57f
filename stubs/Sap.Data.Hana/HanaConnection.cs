// Replacement for the Sap.Data.Hana package: a HANA connection handing on to an Npgsql connection, so the
// provider's SQL runs against a PostgreSQL database that holds the system views it reads (e.g. SYS.SCHEMAS).
// serverNode (host:port), UID and PWD become Npgsql's Host, Port, Username and Password; the database is
// the user's default one.
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using Npgsql;

namespace Sap.Data.Hana;

public sealed class HanaConnection : DbConnection
{
    private readonly NpgsqlConnection _inner;

    public HanaConnection(string connectionString)
    {
        _inner = new NpgsqlConnection(ToNpgsql(connectionString));
    }

    private static string ToNpgsql(string connectionString)
    {
        var hana = new DbConnectionStringBuilder { ConnectionString = connectionString };
        var npgsql = new NpgsqlConnectionStringBuilder();

        foreach (string key in hana.Keys)
        {
            var value = hana[key].ToString()!;

            switch (key.ToLowerInvariant())
            {
                case "servernode":
                    var colon = value.LastIndexOf(':');
                    npgsql.Host = colon < 0 ? value : value[..colon];
                    if (colon >= 0)
                        npgsql.Port = int.Parse(value[(colon + 1)..]);
                    break;
                case "uid":
                    npgsql.Username = value;
                    break;
                case "pwd":
                    npgsql.Password = value;
                    break;
                // Any other keyword throws here, while the HANA provider accepts many more.
                default:
                    throw new ArgumentException($"Keyword not supported: '{key}'");
            }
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

    /// <summary>
    /// This throws here, while the HANA provider starts a transaction.
    /// </summary>
    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) =>
        throw new NotSupportedException("This replacement runs commands outside transactions.");

    public new HanaCommand CreateCommand() => new(this, _inner.CreateCommand());

    protected override DbCommand CreateDbCommand() => CreateCommand();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _inner.Dispose();
        base.Dispose(disposing);
    }
}
