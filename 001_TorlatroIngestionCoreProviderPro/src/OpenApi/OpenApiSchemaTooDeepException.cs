/*
 * Raised when a schema nests deeper than OpenApiProcessor.MaxSchemaDepth; it keeps the offending
 * key in SchemaKey, and its message says that schema's references are skipped.
 */
#region

using Torlatro.Ingestion.Shared.Exceptions;

#endregion

namespace Torlatro.Ingestion.Core.Provider.Providers.OpenApi;

internal sealed class OpenApiSchemaTooDeepException : Exception
{
    public OpenApiSchemaTooDeepException(string schemaKey)
        : base($"Schema '{schemaKey}' nests deeper than {OpenApiProcessor.MaxSchemaDepth} levels; its references are skipped.")
    {
        SchemaKey = schemaKey;
    }

    public string SchemaKey { get; }
}
