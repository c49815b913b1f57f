/*
 * Declares a callback delivery queue keyed by ingestion id. Callers enqueue an item, find tenants
 * with due items up to a limit, and claim the next item for a tenant. The claimed item is then
 * marked delivered, failed with a next attempt time, or dropped. Items can also be purged by data
 * source or by tenant.
 */
using Torlatro.Ingestion.Core.ExternalClient;

namespace Torlatro.Ingestion.Core.Repositories.Interfaces;

public interface ICallbackDeliveryRepository
{
    Task Enqueue(int ingestionId, DateTime now, CancellationToken ct = default);

    Task<IReadOnlyCollection<int>> GetTenantsWithDueItems(DateTime now, int limit, CancellationToken ct = default);

    Task<PendingCallback?> ClaimNextForTenant(int tenantId, DateTime now, CancellationToken ct = default);

    /// <summary>
    /// MarkDelivered and Drop take a DateTime claimToken, while MarkFailed takes none.
    /// </summary>
    Task MarkDelivered(int ingestionId, DateTime claimToken, CancellationToken ct = default);
    Task MarkFailed(int ingestionId, DateTime nextAttemptAt, string lastError, CancellationToken ct = default);
    Task Drop(int ingestionId, string lastError, DateTime claimToken, CancellationToken ct = default);

    Task PurgeForDataSource(Guid dataSourceGuid, CancellationToken ct = default);

    Task PurgeForTenant(Guid tenantGuid, CancellationToken ct = default);
}
