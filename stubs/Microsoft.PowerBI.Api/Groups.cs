// Stand-in for Microsoft.PowerBI.Api: the workspace operations, of which this product calls the
// admin listing GET v1.0/myorg/admin/groups and reads its JSON into the model classes.
using Azure;
using Azure.Core;
using Azure.Core.Pipeline;
using Microsoft.PowerBI.Api.Models;
using Newtonsoft.Json;

namespace Microsoft.PowerBI.Api;

public class Groups
{
    private readonly HttpPipeline _pipeline;
    private readonly Uri _baseUri;
    private readonly string _accessToken;

    internal Groups(HttpPipeline pipeline, Uri baseUri, string accessToken)
    {
        _pipeline = pipeline;
        _baseUri = baseUri;
        _accessToken = accessToken;
    }

    public async Task<Response<AdminGroups>> GetGroupsAsAdminAsync(int top, string? expand = null, string? filter = null, int? skip = null, CancellationToken cancellationToken = default)
    {
        var uri = new RequestUriBuilder();
        uri.Reset(_baseUri);
        uri.AppendPath("/v1.0/myorg/admin/groups", false);
        uri.AppendQuery("$top", top.ToString(System.Globalization.CultureInfo.InvariantCulture), true);
        if (expand != null) uri.AppendQuery("$expand", expand, true);
        if (filter != null) uri.AppendQuery("$filter", filter, true);
        if (skip != null) uri.AppendQuery("$skip", skip.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), true);

        using var message = _pipeline.CreateMessage();
        message.Request.Method = RequestMethod.Get;
        message.Request.Uri = uri;
        message.Request.Headers.Add("Authorization", "Bearer " + _accessToken);
        message.Request.Headers.Add("Accept", "application/json");
        await _pipeline.SendAsync(message, cancellationToken).ConfigureAwait(false);

        var response = message.Response;
        if (response.Status != 200)
        {
            throw new RequestFailedException(response);
        }

        var groups = JsonConvert.DeserializeObject<AdminGroups>(response.Content.ToString()) ?? new AdminGroups();
        return Response.FromValue(groups, response);
    }
}
