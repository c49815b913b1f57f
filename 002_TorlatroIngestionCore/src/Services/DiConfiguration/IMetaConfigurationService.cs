/*
 * Declares applying a data integration configuration input for a tenant and returning a validation
 * report; it shares its name with the Metadata interface but has a different signature.
 */
using Torlatro.Ingestion.Core.Metadata;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Services.DiConfiguration;

public interface IMetaConfigurationService
{
    Task<MetaConfigurationValidationReport> UpdateConfiguration(DataIntegrationConfigurationInput input, TenantInfo tenant);
}
