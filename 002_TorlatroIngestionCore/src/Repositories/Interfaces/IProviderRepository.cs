/*
 * Declares provider lookups: one CProvider by enum key, possibly null, and the provider list for a
 * tenant.
 */
using Torlatro.Ingestion.Core.Model.Connection;
using Torlatro.Ingestion.Core.Model.Meta;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Repositories.Interfaces;

public interface IProviderRepository
{
    Task<CProvider?> GetByEnumKey(string enumKey);
    Task<IReadOnlyCollection<ProviderVM>> GetProviders(TenantInfo tenantContextCurrent);
}
