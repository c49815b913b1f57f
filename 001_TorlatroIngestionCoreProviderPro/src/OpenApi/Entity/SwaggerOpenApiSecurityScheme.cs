/*
 * Holds the type, bearer format, description and location of one security scheme as a six-column
 * row, keyed by the SecuritySchema short name plus the lowercased scheme name.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.OpenApi.Entity;

public class SwaggerOpenApiSecurityScheme : IRowable
{
    public string UniqueId => $"{OpenApiEntityKey.SecuritySchema.ShortName}:{Name.ToLower()}";
    public required string Name { get; init; }
    public required string Type { get; init; }
    public string? BearerFormat { get; init; }
    public string? Description { get; init; }
    public required string In { get; init; }

    public object?[] ToRow()
    {
        return [UniqueId, Name, Type, BearerFormat, Description, In];
    }
}
