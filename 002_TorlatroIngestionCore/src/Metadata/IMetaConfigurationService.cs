/*
 * Declares applying a MetaConfiguration for a tenant id and a version id, returning a
 * MetaConfigurationUpdateResult.
 */
using Torlatro.Ingestion.Communication.Events.Model;

namespace Torlatro.Ingestion.Core.Metadata;

public interface IMetaConfigurationService
{
    Task<MetaConfigurationUpdateResult> UpdateConfiguration(
        MetaConfiguration configuration,
        int tenantId,
        int versionId,
        CancellationToken ct);
}
