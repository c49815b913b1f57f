/*
 * Models one response of an operation as a four-column row; its media types are held in Contents
 * rather than in the row.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.OpenApi.Entity;

public class SwaggerOpenApiResponse : IRowable
{
    public string? UniqueId { get; init; }
    public string? ParentKey { get; init; }
    
    public string? Name { get; init; }
    public string? Description { get; init; }
    public List<SwaggerOpenApiContent> Contents { get; set; } = [];

    public object?[] ToRow()
    {
        return [UniqueId, ParentKey, Name, Description];
    }
}
