/*
 * Declares tenant storage: lookups by id, name or Guid, adding and updating with webhook settings,
 * an optional version id and a JWK set, and lifecycle changes. Invalidate, Deactivate and
 * Reactivate each come in int id and Guid overloads, and Deactivate and Reactivate return an int.
 * Migration flags and a credential key migration marker are also stored here.
 */
using Torlatro.Ingestion.Core.Migration;
using Torlatro.Ingestion.Core.Model.Meta;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Repositories.Interfaces;

public interface ITenantRepository
{
    Task<Tenant?> GetById(int tenantId);
    /// <summary>
    /// throwIfNotFound defaults to true, and the return type is not nullable.
    /// </summary>
    Task<Tenant> GetByName(string tenantName, bool throwIfNotFound = true);
    Task<Tenant> GetOrAdd(Guid tenantGuid, string tenantIdent);
    Task<Tenant> Add(Guid tenantGuid, string tenantIdent, string webhookUrl, string webhookToken, int? versionId = null, string? jwkSet = null);
    Task Update(int tenantId, string webhookUrl, string webhookToken, int? versionId, string? jwkSet = null);

    Task MarkJwkSetVerified(int tenantId, DateTime verifiedAt);

    Task Invalidate(int tenantId);
    Task Invalidate(Guid tenantGuid);
    Task<int> Deactivate(int tenantId);
    Task<int> Deactivate(Guid tenantGuid);
    Task<int> Reactivate(int tenantId);
    Task<int> Reactivate(Guid tenantGuid);
    Task<Tenant?> GetLiveByName(string tenantName);
    Task<TenantInfo?> GetInfoByGuid(Guid tenantGuid);
    Task<Tenant?> GetActiveByGuid(Guid tenantGuid);
    Task<Tenant?> FindByGuid(Guid tenantGuid);
    Task<bool> SetCredentialKeyMigrated(int tenantId);

    /// <summary>
    /// Both migration timestamps are nullable.
    /// </summary>
    Task SetMigrationFlags(Guid tenantGuid, DateTime? migratedAt, DateTime? configFrozenAt);

    Task<TenantMigrationFlags?> GetMigrationFlags(Guid tenantGuid);

    Task<TenantMigrationFlags?> GetMigrationFlagsByName(string tenantName);

    /// <summary>
    /// GetActive and GetNotDeleted are separate queries over tenants.
    /// </summary>
    Task<IReadOnlyCollection<Tenant>> GetActive();

    Task<IReadOnlyCollection<Tenant>> GetNotDeleted();
}
