/*
 * Settings for the OpenAPI provider with no configurable values, exposing one shared Default
 * instance.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.OpenApi;

public sealed class OpenApiProviderSettings : ISetting<OpenApiProviderSettings>
{
    public OpenApiProviderSettings()
    {
    }

    public static OpenApiProviderSettings Default { get; } = new OpenApiProviderSettings();
}
