/*
 * ConfigMetadata, MetadataQuery and MetadataVariables carry the data sent in or saved by the
 * metadata fetch: the site description written to disk, and a GraphQL query with its paging
 * variables.
 */
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Fetcher;

public sealed class ConfigMetadata
{
    public string? SiteName { get; init; }

    public string? SiteId { get; init; }

    public string? ServerHost { get; init; }
}

public sealed class MetadataQuery
{
    /// <summary>
    /// The JSON names are fixed to lowercase "query" and "variables", the body shape a GraphQL
    /// endpoint expects.
    /// </summary>
    [JsonProperty("query")] public string? Query { get; init; }

    [JsonProperty("variables")] public MetadataVariables? Variables { get; init; }
}

public sealed class MetadataVariables
{
    public int? PageSize { get; init; }

    public int? NestedPageSize { get; init; }

    public int? FieldsLimit { get; set; }

    public int? ColumnsLimit { get; set; }

    /// <summary>
    /// Cursor and Id can be changed after creation, so one variables object can move through pages.
    /// </summary>
    public string? Cursor { get; set; }

    public string? Id { get; set; }
}
