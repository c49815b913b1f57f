// Stand-in for the Data Lineage messages of Google.Cloud.DataCatalog.Lineage.V1: the requests the BigQuery provider
// sends and the pages it reads, filled from the REST API's JSON (the proto fields in lowerCamelCase).
namespace Google.Cloud.DataCatalog.Lineage.V1;

public sealed class EntityReference
{
    public string FullyQualifiedName { get; set; } = "";

    public List<string> Field { get; } = [];
}

public sealed class Link
{
    public string Name { get; set; } = "";

    public EntityReference Source { get; set; } = new();

    public EntityReference Target { get; set; } = new();
}

public sealed class ProcessLinks
{
    public string Process { get; set; } = "";
}

public sealed class Run
{
    public string Name { get; set; } = "";
}

public sealed class LineageEvent
{
    public List<Link> Links { get; } = [];
}

/// <summary>
/// These requests carry no PageSize, unlike the library's, so each page has the server's default
/// size.
/// </summary>
public sealed class SearchLinksRequest
{
    public string Parent { get; set; } = "";

    public EntityReference? Source { get; set; }

    public EntityReference? Target { get; set; }
}

public sealed class BatchSearchLinkProcessesRequest
{
    public string Parent { get; set; } = "";

    public List<string> Links { get; } = [];
}

public sealed class ListRunsRequest
{
    public string Parent { get; set; } = "";
}

public sealed class ListLineageEventsRequest
{
    public string Parent { get; set; } = "";
}

public sealed class SearchLinksResponse
{
    public List<Link> Links { get; } = [];
}

public sealed class BatchSearchLinkProcessesResponse
{
    public List<ProcessLinks> ProcessLinks { get; } = [];
}

public sealed class ListRunsResponse
{
    public List<Run> Runs { get; } = [];
}

public sealed class ListLineageEventsResponse
{
    public List<LineageEvent> LineageEvents { get; } = [];
}
