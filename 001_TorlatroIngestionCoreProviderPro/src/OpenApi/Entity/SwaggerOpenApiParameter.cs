/*
 * Models one operation parameter with its location and schema details, and ToRow emits them as a
 * nine-column row linked to its parent through ParentKey.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.OpenApi.Entity;

public class SwaggerOpenApiParameter : IRowable
{
    /// <summary>
    /// Settable after construction, while ParentKey and the other fields can only be set at
    /// initialization.
    /// </summary>
    public string? UniqueId { get; set; }
    public string? ParentKey { get; init; }

    public string? Name { get; init; }
    public string? Description { get; init; }
    public string? In { get; init; }

    public bool? Required { get; init; } = false;
    public string? Schema { get; init; }
    public string? SchemaType { get; init; }
    public string? SchemaFormat { get; init; }

    public object?[] ToRow()
    {
        return [UniqueId, ParentKey, Name, Description, In, Required, Schema, SchemaType, SchemaFormat];
    }
}
