/*
 * Declares running an async handler in a transaction, with or without a reference-type result;
 * clearTracking defaults to true.
 */
namespace Torlatro.Ingestion.Core.Infrastructure;

public interface IDbContextTransactionProvider
{
    Task<T> WithTransaction<T>(Func<Task<T>> handler, bool clearTracking = true) where T : class;

    Task WithTransaction(Func<Task> handler, bool clearTracking = true);
}
