/*
 * Reads ingestion providers from the global context: GetByEnumKey returns one provider by key or
 * throws, and GetProviders lists providers that are not deleted as view models.
 */
using Torlatro.Ingestion.Core.Infrastructure;
using Torlatro.Ingestion.Core.Model.Connection;
using Torlatro.Ingestion.Core.Model.Meta;
using Torlatro.Ingestion.Core.Repositories.Interfaces;
using Torlatro.Ingestion.Shared.Common;
using Microsoft.EntityFrameworkCore;

namespace Torlatro.Ingestion.Core.Repositories;

public sealed class ProviderRepository : RepositoryBase<CProvider>, IProviderRepository
{
    public ProviderRepository(IngestionGlobalContext db, ITenantContext tenant) : base(db, tenant)
    {
    }

    public async Task<CProvider> GetByEnumKey(string enumKey)
    {
        // Query filters by tenant only when CProvider implements ITenantOwned; a missing key
        // throws NotFoundException naming enumKey.
        var provider = await Query().FirstOrDefaultAsync(x => x.EnumKey == enumKey);
        ThrowIfNotFoundUsingKey(provider, enumKey, "enumKey");
        return provider!;
    }

    public async Task<IReadOnlyCollection<ProviderVM>> GetProviders(TenantInfo tenantContextCurrent)
    {
        // Projecting into ProviderVM means no provider entities are tracked by the context.
        return await Query()
            .Where(x => x.IsDeleted == false)
            .Select(x => new ProviderVM
            {
                ProviderId = x.ProviderId,
                EnumKey = x.EnumKey,
                IngestionTypeId = x.IngestionTypeId
            })
            .ToListAsync();
    }
}
