/*
 * Provider settings with no options of their own; Default is a shared empty instance.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Json;

public sealed class JsonProviderSettings : ISetting<JsonProviderSettings>
{
    public static JsonProviderSettings Default { get; } = new();
}
