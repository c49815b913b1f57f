/*
 * Adds a nullable Url setting to the shared connection options base.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.OpenApi;

public sealed class OpenApiConnectionOptions : ConnectionOptionsBase
{
    public string? Url { get; set; }
}
