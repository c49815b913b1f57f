/*
 * Represents a tag as a three-column row keyed by the Tag short name and lowercased name;
 * Description must be set but may be null.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.OpenApi.Entity;

public class SwaggerOpenApiTag : IRowable
{
    public string UniqueId => $"{OpenApiEntityKey.Tag.ShortName}:{Name.ToLower()}";
    public required string Name { get; init; }
    public required string? Description { get; init; }

    public object?[] ToRow()
    {
        return [UniqueId, Name, Description];
    }
}
