namespace Torlatro.Ingestion.Core.Services.DiConfiguration;

/// <summary>
/// Input of <see cref="IMetaConfigurationService.UpdateConfiguration"/>.
/// </summary>
public sealed class DataIntegrationConfigurationInput
{
}
