/*
 * Keeps a webhook callback queue inside the Ingestion rows. A non-null CallbackNextAttemptAt means
 * the run is queued and due at that time; null means it is not queued. Enqueue puts a run in. A
 * worker lists tenants with due work, claims one run per tenant by moving its due time forward to
 * a lease, and then records the outcome through MarkDelivered, MarkFailed or Drop. Only the oldest
 * queued run of each data source is eligible, so callbacks for one source go out in ingestion-id
 * order.
 */
using Torlatro.Ingestion.Core.ExternalClient;
using Torlatro.Ingestion.Core.Infrastructure;
using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Torlatro.Ingestion.Core.Model.Meta;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Shared.Enums;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace Torlatro.Ingestion.Core.Repositories;

public sealed class CallbackDeliveryRepository(IngestionGlobalContext db, ITenantContext tenant)
    : RepositoryBase<IngestionRun, IngestionGlobalContext>(db, tenant), ICallbackDeliveryRepository
{
    // How stale a per-source lease must be before another tick may claim it
    // (e.g. after the previous tick was killed mid-delivery).
    private static readonly TimeSpan ClaimLease = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Makes the run due at now with a clean attempt count and error. This also requeues a run that
    /// was delivered or dropped earlier.
    /// </summary>
    public Task Enqueue(int ingestionId, DateTime now, CancellationToken ct = default) =>
        DbSet
            .Where(x => x.IngestionId == ingestionId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.CallbackNextAttemptAt, now)
                .SetProperty(x => x.CallbackAttempts, 0)
                .SetProperty(x => x.CallbackLastError, (string?)null),
                ct);

    /// <summary>
    /// Returns tenant ids, not runs, with limit capping the number of distinct tenants. A leased
    /// head run has a future due time, so it still blocks newer runs of its source without being
    /// due itself.
    /// </summary>
    public async Task<IReadOnlyCollection<int>> GetTenantsWithDueItems(DateTime now, int limit, CancellationToken ct = default)
    {
        return await DbSet
            .Where(x => x.DataSource.Tenant.TenantStateId == TenantStateEnum.Active.Value)
            .Where(x => x.DataSource.DataSourceStateId != DataSourceStateEnum.Deleted.Value)
            .Where(x => x.CallbackNextAttemptAt != null && x.CallbackNextAttemptAt <= now)
            // Only head runs: no older run of the same data source is still queued.
            .Where(x => !DbSet.Any(y =>
                y.DataSource.Uuid == x.DataSource.Uuid &&
                y.IngestionId < x.IngestionId &&
                y.CallbackNextAttemptAt != null))
            .Select(x => x.DataSource.TenantId)
            .Distinct()
            .Take(limit)
            .ToListAsync(ct);
    }

    public async Task<PendingCallback?> ClaimNextForTenant(int tenantId, DateTime now, CancellationToken ct = default)
    {
        // If now is 10:00, the lease is 10:02. The claimed row is not due again until then, so
        // other ticks skip it. If the claimer dies, the row becomes claimable once 10:02 passes.
        var lease = now.Add(ClaimLease);

        // Single SQL statement: pick the due run for this tenant whose data source
        // has no older queued run, and lease it by moving CallbackNextAttemptAt
        // forward, so claimers don't block each other.
        var claimed = await Db.Database.SqlQueryRaw<int>(
                @";WITH cte AS (
    SELECT TOP (1) i.[Ingestion_Id], i.[Callback_Next_Attempt_At]
    FROM [di].[Ingestion] i WITH (UPDLOCK, READPAST, ROWLOCK)
    INNER JOIN [di].[Data_Source] d ON d.[Data_Source_Id] = i.[Data_Source_Id]
    INNER JOIN [di].[Tenant] t ON t.[Tenant_Id] = d.[Tenant_Id]
    WHERE d.[Tenant_Id] = @tenantId
      AND t.[Tenant_State_Id] = @activeTenantStateId
      AND d.[Data_Source_State_Id] <> @deletedDataSourceStateId
      AND i.[Callback_Next_Attempt_At] IS NOT NULL
      AND i.[Callback_Next_Attempt_At] <= @now
      AND NOT EXISTS (
          SELECT 1
          FROM [di].[Ingestion] older
          WHERE older.[Data_Source_Id] = i.[Data_Source_Id]
            AND older.[Ingestion_Id] < i.[Ingestion_Id]
            AND older.[Callback_Next_Attempt_At] IS NOT NULL
      )
    ORDER BY i.[Callback_Next_Attempt_At] ASC, i.[Ingestion_Id] ASC
)
UPDATE cte SET [Callback_Next_Attempt_At] = @lease
OUTPUT inserted.[Ingestion_Id];",
                new SqlParameter("@tenantId", tenantId),
                new SqlParameter("@activeTenantStateId", TenantStateEnum.Active.Value),
                new SqlParameter("@deletedDataSourceStateId", DataSourceStateEnum.Deleted.Value),
                new SqlParameter("@now", now),
                new SqlParameter("@lease", System.Data.SqlDbType.DateTime2) { Value = lease })
            .ToListAsync(ct);

        // The OUTPUT clause yields at most one id. An empty result gives 0 here.
        var ingestionId = claimed.FirstOrDefault();
        // Zero means nothing was due for this tenant, or every candidate row was locked by another
        // claimer and skipped via READPAST.
        if (ingestionId == 0) return null;

        // Reads the claimed run without tracking. Its CallbackNextAttemptAt now holds the lease,
        // which the caller passes back as claimToken. If the column was nulled in between, for
        // example by a purge, the lease value is used instead.
        return await Db.Set<IngestionRun>()
            .AsNoTracking()
            .Where(x => x.IngestionId == ingestionId)
            .Select(x => new PendingCallback(
                x.IngestionId,
                x.Uuid,
                x.DataSource.TenantId,
                x.DataSource.Tenant.Identifier,
                x.DataSource.Tenant.WebhookUrl,
                x.DataSource.Tenant.WebhookToken,
                x.IngestionStateId,
                x.CreatedAt,
                x.MetadataJson,
                x.PropertiesJson,
                x.DataSource.Uuid,
                x.CallbackAttempts,
                x.DataSource.Tenant.Uuid,
                x.CallbackNextAttemptAt ?? lease,
                x.CorrelationId,
                x.DataSource.Tenant.JwkSet != null,
                x.DataSource.Tenant.JwkSetVerifiedAt != null))
            .FirstOrDefaultAsync(ct);
    }

    // The claimToken guard (Callback_Next_Attempt_At equals the lease token the claimer wrote) keeps a stale
    // claimer from overwriting delivery state of a row that another claimer already handled.
    public Task MarkDelivered(int ingestionId, DateTime claimToken, CancellationToken ct = default) =>
        DbSet
            .Where(x => x.IngestionId == ingestionId && x.CallbackNextAttemptAt == claimToken)
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.CallbackNextAttemptAt, (DateTime?)null)
                .SetProperty(x => x.CallbackAttempts, 0)
                .SetProperty(x => x.CallbackLastError, (string?)null),
                ct);

    /// <summary>
    /// Matches on id alone and increments the attempt count inside the database, for example 2 to
    /// 3. It then sets the next due time, and the run is claimable again from that time.
    /// </summary>
    public Task MarkFailed(int ingestionId, DateTime nextAttemptAt, string? lastError, CancellationToken ct = default) =>
        DbSet
            .Where(x => x.IngestionId == ingestionId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.CallbackAttempts, x => x.CallbackAttempts + 1)
                .SetProperty(x => x.CallbackNextAttemptAt, nextAttemptAt)
                .SetProperty(x => x.CallbackLastError, TruncateError(lastError)),
                ct);

    // Terminal loss: stop retrying but keep the error marker. NULL the queue column
    // so GetTenantsWithDueItems / ClaimNextForTenant skip the run forever.
    public Task Drop(int ingestionId, string? lastError, DateTime claimToken, CancellationToken ct = default) =>
        DbSet
            .Where(x => x.IngestionId == ingestionId && x.CallbackNextAttemptAt == claimToken)
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.CallbackNextAttemptAt, (DateTime?)null)
                .SetProperty(x => x.CallbackLastError, TruncateError(lastError)),
                ct);

    // A data source is being deleted: any queued callback for it is dropped.
    public Task PurgeForDataSource(Guid dataSourceGuid, CancellationToken ct = default) =>
        DbSet
            .Where(x => x.DataSource.Uuid == dataSourceGuid)
            .Where(x => x.CallbackNextAttemptAt != null)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.CallbackNextAttemptAt, (DateTime?)null), ct);

    // A tenant is being hard-deleted.
    public Task PurgeForTenant(Guid tenantGuid, CancellationToken ct = default) =>
        DbSet
            .Where(x => x.DataSource.Tenant.Uuid == tenantGuid)
            .Where(x => x.CallbackNextAttemptAt != null)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.CallbackNextAttemptAt, (DateTime?)null), ct);

    /// <summary>
    /// Caps stored errors at 2000 characters: a 2500-character message keeps its first 2000, and
    /// null passes through.
    /// </summary>
    private static string? TruncateError(string? error) =>
        error is not null && error.Length > 2000 ? error[..2000] : error;
}
