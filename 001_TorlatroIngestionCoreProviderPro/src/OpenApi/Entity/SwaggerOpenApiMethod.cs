/*
 * Describes one operation, a path plus an HTTP method, and ToRow emits eight scalar columns;
 * parameters, request body and responses are held as child objects and are not among the columns.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.OpenApi.Entity;

public class SwaggerOpenApiMethod : IRowable
{
    public string? UniqueId { get; init; }
    public string? ParentKey { get; set; }

    public required string Name { get; init; }
    public required string Path { get; init; }
    public required string Method { get; init; }
    public string? Summary { get; init; }
    public string? Description { get; init; }

    /// <summary>
    /// Nullable but starts as false, so the row carries false unless an initializer sets another
    /// value.
    /// </summary>
    public bool? Deprecated { get; init; } = false;

    public List<SwaggerOpenApiParameter>? Parameters { get; set; } = [];
    public SwaggerOpenApiRequestBody? RequestBody { get; init; }
    public List<SwaggerOpenApiResponse>? Responses { get; set; } = [];

    public object?[] ToRow()
    {
        return [UniqueId, ParentKey, Name, Path, Method, Summary, Description, Deprecated];
    }
}
