/*
 * Pairs a named schema with its definition text; the key is the Schema short name, a colon and the
 * lowercased name.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.OpenApi.Entity;

public class SwaggerOpenApiSchema : IRowable
{
    public string UniqueId => $"{OpenApiEntityKey.Schema.ShortName}:{Name.ToLower()}";
    public required string Name { get; init; }
    public string? Definition { get; set; }

    public object?[] ToRow()
    {
        return [UniqueId, Name, Definition];
    }
}
