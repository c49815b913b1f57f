// Stand-in for Microsoft.PowerBI.Api.Models: the admin listing's JSON shapes, with the members this
// product reads or serializes.
using Newtonsoft.Json;

namespace Microsoft.PowerBI.Api.Models;

public class AdminGroups
{
    [JsonProperty("value")] public IList<AdminGroup> Value { get; set; } = new List<AdminGroup>();
}

public class AdminGroup
{
    [JsonProperty("id")] public Guid? Id { get; set; }
    [JsonProperty("name")] public string? Name { get; set; }
    [JsonProperty("isReadOnly")] public bool? IsReadOnly { get; set; }
    [JsonProperty("isOnDedicatedCapacity")] public bool? IsOnDedicatedCapacity { get; set; }
    [JsonProperty("capacityId")] public Guid? CapacityId { get; set; }
    [JsonProperty("description")] public string? Description { get; set; }
    [JsonProperty("type")] public string? Type { get; set; }
    [JsonProperty("state")] public string? State { get; set; }
    [JsonProperty("users")] public IList<GroupUser>? Users { get; set; }
    [JsonProperty("reports")] public IList<AdminReport>? Reports { get; set; }
    [JsonProperty("dashboards")] public IList<AdminDashboard>? Dashboards { get; set; }
    [JsonProperty("datasets")] public IList<AdminDataset>? Datasets { get; set; }
    [JsonProperty("dataflows")] public IList<AdminDataflow>? Dataflows { get; set; }
    [JsonProperty("dataflowStorageId")] public Guid? DataflowStorageId { get; set; }
    [JsonProperty("workbooks")] public IList<Workbook>? Workbooks { get; set; }
}

public class AdminReport
{
    [JsonProperty("id")] public Guid Id { get; set; }
    [JsonProperty("name")] public string? Name { get; set; }
    [JsonProperty("datasetId")] public string? DatasetId { get; set; }
    [JsonProperty("webUrl")] public string? WebUrl { get; set; }
    [JsonProperty("embedUrl")] public string? EmbedUrl { get; set; }
}

public class AdminDataset
{
    [JsonProperty("id")] public string? Id { get; set; }
    [JsonProperty("name")] public string? Name { get; set; }
    [JsonProperty("configuredBy")] public string? ConfiguredBy { get; set; }
    [JsonProperty("addRowsAPIEnabled")] public bool? AddRowsAPIEnabled { get; set; }
    [JsonProperty("webUrl")] public string? WebUrl { get; set; }
    [JsonProperty("isRefreshable")] public bool? IsRefreshable { get; set; }
    [JsonProperty("isEffectiveIdentityRequired")] public bool? IsEffectiveIdentityRequired { get; set; }
    [JsonProperty("isEffectiveIdentityRolesRequired")] public bool? IsEffectiveIdentityRolesRequired { get; set; }
    [JsonProperty("isOnPremGatewayRequired")] public bool? IsOnPremGatewayRequired { get; set; }
    [JsonProperty("encryption")] public object? Encryption { get; set; }
    [JsonProperty("createdDate")] public DateTimeOffset? CreatedDate { get; set; }
    [JsonProperty("contentProviderType")] public string? ContentProviderType { get; set; }
    [JsonProperty("createReportEmbedURL")] public string? CreateReportEmbedURL { get; set; }
    [JsonProperty("qnaEmbedURL")] public string? QnaEmbedURL { get; set; }
}

public class GroupUser
{
    [JsonProperty("identifier")] public string? Identifier { get; set; }
    [JsonProperty("displayName")] public string? DisplayName { get; set; }
    [JsonProperty("emailAddress")] public string? EmailAddress { get; set; }
    [JsonProperty("groupUserAccessRight")] public string? GroupUserAccessRight { get; set; }
    [JsonProperty("principalType")] public string? PrincipalType { get; set; }
}

public class AdminDashboard
{
    [JsonProperty("id")] public Guid Id { get; set; }
    [JsonProperty("displayName")] public string? DisplayName { get; set; }
    [JsonProperty("isReadOnly")] public bool? IsReadOnly { get; set; }
    [JsonProperty("webUrl")] public string? WebUrl { get; set; }
    [JsonProperty("embedUrl")] public string? EmbedUrl { get; set; }
}

public class AdminDataflow
{
    [JsonProperty("objectId")] public Guid ObjectId { get; set; }
    [JsonProperty("name")] public string? Name { get; set; }
    [JsonProperty("description")] public string? Description { get; set; }
    [JsonProperty("modelUrl")] public string? ModelUrl { get; set; }
    [JsonProperty("configuredBy")] public string? ConfiguredBy { get; set; }
}

public class Workbook
{
    [JsonProperty("name")] public string? Name { get; set; }
    [JsonProperty("datasetId")] public string? DatasetId { get; set; }
}

public class DatasourceUsage
{
    [JsonProperty("datasourceInstanceId")] public string? DatasourceInstanceId { get; set; }
}
