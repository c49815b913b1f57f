/*
 * Represents a named edge between two object keys; ToRow emits only the from and to keys, so Name
 * is not among the columns.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.OpenApi.Entity;

public class SwaggerOpenApiRelation : IRowable
{
    /// <summary>
    /// Predefined relation names that Name can take.
    /// </summary>
    public const string UsedIn = "core_openapi_used_in";
    public const string IsReferencing = "core_openapi_is_referencing";

    public required string FromObjectKey { get; init; }
    public required string ToObjectKey { get; init; }
    public required string Name { get; init; }


    public string UniqueId => string.Empty;

    public object?[] ToRow()
    {
        return [FromObjectKey, ToObjectKey];
    }
}
