/*
 * Runs a caller's async work inside one database transaction on the given EF Core context. The
 * transaction is wrapped in the context's execution strategy. The two overloads differ only in
 * whether the work returns a value. On failure, tracked entities are cleared by default and the
 * exception is rethrown.
 */
using Microsoft.EntityFrameworkCore;

namespace Torlatro.Ingestion.Core.Infrastructure;

public sealed class DbContextTransactionProvider<TContext> : IDbContextTransactionProvider
    where TContext : DbContext
{
    private readonly TContext _context;

    public DbContextTransactionProvider(TContext context)
    {
        _context = context;
    }

    public async Task<T> WithTransaction<T>(Func<Task<T>> handler, bool clearTracking = true) where T : class
    {
        var strategy = _context.Database.CreateExecutionStrategy();
        // The transaction is begun inside the strategy delegate, so a retry opens a fresh
        // transaction and runs the handler again; the handler must tolerate being repeated.
        return await strategy.ExecuteAsync(async () =>
        {
            try
            {
                await using var transaction = await _context.Database.BeginTransactionAsync();
                var r = await handler.Invoke();
                await transaction.CommitAsync();
                return r;
            }
            catch (Exception)
            {
                // Clearing the tracker keeps changes staged by the failed attempt out of a retry
                // or a later save; pass false to keep them.
                if (clearTracking)
                {
                    _context.ChangeTracker.Clear();
                }

                throw;
            }
        });
    }

    public async Task WithTransaction(Func<Task> handler, bool clearTracking = true)
    {
        var strategy = _context.Database.CreateExecutionStrategy();
        await strategy.ExecuteAsync(async () =>
        {
            try
            {
                await using var transaction = await _context.Database.BeginTransactionAsync();
                await handler.Invoke();
                await transaction.CommitAsync();
            }
            catch (Exception)
            {
                if (clearTracking)
                {
                    _context.ChangeTracker.Clear();
                }

                throw;
            }
        });
    }
}
