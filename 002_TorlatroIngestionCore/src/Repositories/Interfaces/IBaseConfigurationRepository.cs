/*
 * Declares creating a tenant's base configuration from a string, and fetching one by id with a
 * nullable result.
 */
using Torlatro.Ingestion.Core.Model.Meta;

namespace Torlatro.Ingestion.Core.Repositories.Interfaces;

public interface IBaseConfigurationRepository
{
    Task<BaseConfiguration> Create(int tenantId, string configuration);
    Task<BaseConfiguration?> GetConfigurationById(int id);
}
