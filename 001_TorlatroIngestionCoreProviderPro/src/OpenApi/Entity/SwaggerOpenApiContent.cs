/*
 * Holds one media-type entry of a request body or response, and ToRow turns it into a five-column
 * row tied to its owner through ParentKey.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.OpenApi.Entity;

public class SwaggerOpenApiContent : IRowable
{
    public required string UniqueId { get; init; }
    public string? ParentKey { get; set; }

    public required string Name { get; init; }
    public required string MediaType { get; init; }
    public string? Schema { get; set; }

    public bool IsRequestBody { get; set; }

    public object?[] ToRow()
    {
        return [UniqueId, ParentKey, Name, MediaType, Schema];
    }
}
