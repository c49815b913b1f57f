#region

using Torlatro.Ingestion.Shared.Exceptions;

#endregion

namespace Torlatro.Ingestion.Core.Provider.Providers.OpenApi;

/// <summary>
/// Carries the key of the schema whose nesting went past the allowed depth.
/// </summary>
internal sealed class OpenApiSchemaTooDeepException : Exception
{
    public string SchemaKey { get; }
}
