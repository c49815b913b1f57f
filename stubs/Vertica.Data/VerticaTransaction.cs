// Replacement for the Vertica.Data package: a Vertica transaction handing on to an Npgsql transaction.
using System.Data;
using System.Data.Common;
using Npgsql;

namespace Vertica.Data.VerticaClient;

public sealed class VerticaTransaction : DbTransaction
{
    private readonly VerticaConnection _connection;

    internal VerticaTransaction(VerticaConnection connection, NpgsqlTransaction inner)
    {
        _connection = connection;
        Inner = inner;
    }

    internal NpgsqlTransaction Inner { get; }

    public override IsolationLevel IsolationLevel => Inner.IsolationLevel;
    protected override DbConnection DbConnection => _connection;

    public override void Commit() => Inner.Commit();
    public override Task CommitAsync(CancellationToken cancellationToken = default) => Inner.CommitAsync(cancellationToken);
    public override void Rollback() => Inner.Rollback();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            Inner.Dispose();
        base.Dispose(disposing);
    }

    public override ValueTask DisposeAsync() => Inner.DisposeAsync();
}
