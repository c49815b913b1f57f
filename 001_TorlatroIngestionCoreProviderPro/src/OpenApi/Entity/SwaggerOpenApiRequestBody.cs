/*
 * Models the request body of an operation; ToRow emits five columns, while each media type sits in
 * Contents as a SwaggerOpenApiContent outside this row.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.OpenApi.Entity;

public class SwaggerOpenApiRequestBody : IRowable
{
    public string? UniqueId { get; init; }
    public string? ParentKey { get; init; }

    public string? Name { get; init; }
    public string? Description { get; init; }
    public bool IsRequired { get; init; }
    public List<SwaggerOpenApiContent> Contents { get; set; } = [];

    public object?[] ToRow()
    {
        return [UniqueId, ParentKey, Name, Description, IsRequired];
    }
}
