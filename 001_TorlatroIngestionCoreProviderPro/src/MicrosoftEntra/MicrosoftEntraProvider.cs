/*
 * Reads a Microsoft Entra tenant through Microsoft Graph and returns the data as Newtonsoft JSON
 * arrays, each tagged with a result-name string. Both public operations first rebuild the Graph
 * client through SetConnection. SetConnection creates a fresh HttpClient from the injected factory
 * and uses it for both the client-secret token credential and the Graph client.
 * FetchProviderSpecific streams group memberships in batches, then the groups, users, applications
 * and service principals. GetEntities gathers each list in full by following Graph paging. Dispose
 * releases the current HttpClient.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftEntra;

using Azure.Core;
using Azure.Core.Pipeline;
using Azure.Identity;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Authentication;
using Microsoft.Kiota.Abstractions.Serialization;
using Microsoft.Kiota.Http.HttpClientLibrary;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System.Net.Http.Headers;
using DirectoryObject = Microsoft.Graph.Models.DirectoryObject;

public class MicrosoftEntraProvider : IJsonQueryProvider, IDisposable
{
    /// <summary>
    /// Page size sent as $top on the group, user, application and service principal list requests;
    /// GetEntities still follows every next page, so this limits the size of each request, not the
    /// total count.
    /// </summary>
    private const int BatchSize = 999;

    /// <summary>
    /// Number of groups whose wrapped memberships are collected before one membership array is
    /// yielded.
    /// </summary>
    private const int MembershipBatchSize = 500;

    private const string GraphDefaultScope = "https://graph.microsoft.com/.default";

    public const string Key = "core_microsoft_entra";

    public const string Version = "1.0.0";

    public bool UseSystemJson => false;

    private readonly MicrosoftEntraConnectionOptions _connectionOptions;

    private readonly MicrosoftEntraSettings _settings;

    private readonly ILogger<MicrosoftEntraProvider> _logger;

    private readonly IEntraHttpClientFactory _httpClientFactory;

    /// <summary>
    /// Shared by every JArray.FromObject call here: null properties are left out of the output, and
    /// the custom contract resolver decides which remaining members are written.
    /// </summary>
    private static readonly JsonSerializerSettings JsonSerializerSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        Formatting = Formatting.None,
        ContractResolver = new ShouldSerializeContractResolver()
    };

    private static readonly JsonSerializer JsonSerializer = JsonSerializer.Create(JsonSerializerSettings);

    private GraphServiceClient? _client;

    private HttpClient? _httpClient;

    public MicrosoftEntraProvider(MicrosoftEntraConnectionOptions connectionOptions, MicrosoftEntraSettings settings, ILogger<MicrosoftEntraProvider> logger, IEntraHttpClientFactory httpClientFactory)
    {
        _connectionOptions = connectionOptions;
        _settings = settings;
        _logger = logger;
        _httpClientFactory = httpClientFactory;
    }
    /// <summary>
    /// SetConnection runs before the try block, so errors from building the client escape
    /// unwrapped. Every failure inside the try, including the empty-organization case, is rethrown
    /// as one "Failed to connect" exception with the cause as its inner exception.
    /// </summary>
    public async Task TestConnection(CancellationToken ct)
    {
        SetConnection();

        try
        {
            if (_client is null)
            {
                throw new InvalidOperationException("Graph client is not initialized. Call SetConnection first.");
            }

            var org = await _client.Organization
                .GetAsync(cancellationToken: ct);

            // A reply with a null or empty organization list counts as a failure even though the
            // request itself succeeded.
            if (org?.Value is null || org.Value.Count == 0)
            {
                throw new Exception("Connection established, but no organization info returned.");
            }
        }
        catch (Exception ex)
        {
            throw new Exception("Failed to connect to Microsoft Graph.", ex);
        }
    }

    public async IAsyncEnumerable<JToken> FetchQuery(string query)
    {
        yield break;
    }

    /// <summary>
    /// Yields results in a fixed order: membership batches, the full group list, then users,
    /// applications and service principals. Each category is fetched only when the consumer asks
    /// for the next item.
    /// </summary>
    public async IAsyncEnumerable<(string, JToken)> FetchProviderSpecific()
    {
        SetConnection();

        if (_client is null)
        {
            _logger.LogInformation("Connection failed");
            throw new NullReferenceException("Client for MongoDb cluster was not established.");
        }

        _logger.LogInformation("Fetching groups.");

        var groups = await GetGroups();

        var memberships = new List<JToken>();
        var membershipBatchCounter = 0;
        // Groups are processed ordered by DisplayName, falling back to Id when the name is null. A
        // group without an Id gets no membership entry, but it is still included in the group
        // array yielded later.
        foreach (var group in groups.OrderBy(g => g.DisplayName ?? g.Id))
        {
            if (group.Id is null)
            {
                continue;
            }

            var combined = await GetGroupMembershipsAndAssignedApps(group.Id);
            memberships.Add(WrapMembership(group.Id, combined));

            membershipBatchCounter++;
            // With 1,201 groups that have ids, this yields arrays of 500 and 500 here, and the
            // check after the loop yields the last 201.
            if (membershipBatchCounter >= MembershipBatchSize)
            {
                membershipBatchCounter = 0;
                yield return (MicrosoftEntraResult.Membership, JArray.FromObject(memberships, JsonSerializer));
                memberships.Clear();
            }
        }

        if (memberships.Count > 0)
        {
            yield return (MicrosoftEntraResult.Membership, JArray.FromObject(memberships, JsonSerializer));
        }

        yield return (MicrosoftEntraResult.Group, JArray.FromObject(groups, JsonSerializer));

        // Dropping these references after they have been serialized lets the group and membership
        // lists be collected while the much larger user fetch runs.
        groups = null;
        memberships = null;

        _logger.LogInformation("Fetching users.");

        var users = await GetUsers();

        yield return (MicrosoftEntraResult.User, users);

        _logger.LogInformation("Fetching applications.");

        var applications = await GetApplications();

        yield return (MicrosoftEntraResult.Application, applications);

        _logger.LogInformation("Fetching service principals.");

        var servicePrincipals = await GetServicePrincipals();

        yield return (MicrosoftEntraResult.ServicePrincipal, servicePrincipals);

        _logger.LogInformation("Finished");
    }

    /// <summary>
    /// Disposes any HttpClient left from an earlier call before creating a new one. The same
    /// HttpClient carries both the token requests and the Graph requests, and the client asks for
    /// the Graph ".default" scope with the configured tenant, client id and secret.
    /// </summary>
    private void SetConnection()
    {
        _httpClient?.Dispose();
        _httpClient = _httpClientFactory.Create(_connectionOptions);

        var tokenOptions = new TokenCredentialOptions { Transport = new HttpClientTransport(_httpClient) };
        var credential = new ClientSecretCredential(_connectionOptions.TenantId, _connectionOptions.ClientId, _connectionOptions.ClientSecret, tokenOptions);
        _client = new GraphServiceClient(_httpClient, credential, [GraphDefaultScope]);
    }

    /// <summary>
    /// Clearing both fields means a later fetch builds a new connection through SetConnection.
    /// </summary>
    public void Dispose()
    {
        _httpClient?.Dispose();
        _httpClient = null;
        _client = null;
    }

    private static class MicrosoftEntraResult
    {
        public const string User = "core_microsoft_entra_user_api";

        public const string Group = "core_microsoft_entra_group_api";

        public const string Application = "core_microsoft_entra_application_api";

        public const string ServicePrincipal = "core_microsoft_entra_service_principal_api";

        public const string Membership = "core_microsoft_entra_membership_api";
    }

    private async Task<List<Microsoft.Graph.Models.Group>> GetGroups()
    {
        var page = await _client.Groups.GetAsync(requestConfig =>
        {
            requestConfig.QueryParameters.Top = BatchSize;
            requestConfig.QueryParameters.Select = new[] { "id", "displayName", "createdDateTime", "expirationDateTime", "groupTypes" };
        });
        return await GetEntities<Microsoft.Graph.Models.Group, GroupCollectionResponse>(page);
    }

    /// <summary>
    /// Builds one deduplicated list per group. It combines the direct members (id and displayName
    /// only), the members that are service principals (with more fields), and the enabled service
    /// principals that the group's app role assignments point to. CustomAddRange keeps the first
    /// object seen for each Id. So a service principal that already appeared in the plain member
    /// list stays in its two-field form.
    /// </summary>
    private async Task<List<DirectoryObject>> GetGroupMembershipsAndAssignedApps(string groupId)
    {
        const int maxConcurrency = 8;
        const int membershipsPageSize = 200;
        HashSet<string> visited = new();
        List<DirectoryObject> combined = new();

        var members = await _client.Groups[groupId].Members.GetAsync(reqConfig =>
        {
            reqConfig.QueryParameters.Top = membershipsPageSize;
            reqConfig.QueryParameters.Select = ["id", "displayName"];
        });

        CustomAddRange(await GetEntities<DirectoryObject, DirectoryObjectCollectionResponse>(members), visited, combined);

        var spMembers = await _client.Groups[groupId].Members.GraphServicePrincipal.GetAsync(rc =>
        {
            rc.QueryParameters.Top = membershipsPageSize;
            rc.QueryParameters.Select = new[] { "id", "displayName", "appId", "accountEnabled", "servicePrincipalType" };
        });

        CustomAddRange(await GetEntities<ServicePrincipal, ServicePrincipalCollectionResponse>(spMembers), visited, combined);

        List<AppRoleAssignment> assignments = new();

        var appRoles = await _client.Groups[groupId].AppRoleAssignments.GetAsync(rc =>
        {
            rc.QueryParameters.Top = membershipsPageSize;
            rc.QueryParameters.Select = new[] { "id", "resourceId", "appRoleId" };
        });

        assignments.AddRange(await GetEntities<AppRoleAssignment, AppRoleAssignmentCollectionResponse>(appRoles));

        // Resource ids are compared case-insensitively, so each target service principal is
        // requested only once even when several role assignments point to it.
        var resourceIds = assignments.Where(a => a.ResourceId is not null).Select(a => a.ResourceId.Value.ToString()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        if (resourceIds.Count > 0)
        {
            // Caps the per-resource lookups at eight concurrent Graph requests. Release sits in
            // finally so a failed request still frees its slot for the remaining lookups.
            var throttler = new SemaphoreSlim(maxConcurrency);
            var resourceTasks = resourceIds.Select(async spId =>
            {
                await throttler.WaitAsync();
                try
                {
                    var sp = await _client.ServicePrincipals[spId].GetAsync(rc =>
                    {
                        rc.QueryParameters.Select = new[] { "id", "displayName", "appId", "accountEnabled", "servicePrincipalType", "tags" };
                    });

                    // A null reply or an account that is not explicitly enabled becomes null, and
                    // the null entries are filtered out before merging.
                    if (sp is not { AccountEnabled: true })
                    {
                        return null;
                    }

                    return (DirectoryObject)sp;
                }
                finally
                {
                    throttler.Release();
                }
            });

            // WhenAll returns results in the same order as resourceIds. Any exception from a
            // lookup is rethrown here and ends the fetch for this group.
            var resources = await Task.WhenAll(resourceTasks);
            CustomAddRange(resources.Where(x => x is not null), visited, combined);
        }

        return combined;
    }

    /// <summary>
    /// No Select is set, so users come back with Graph's default property set for the user list.
    /// </summary>
    private async Task<JToken> GetUsers()
    {
        var page = await _client.Users.GetAsync(rc =>
        {
            rc.QueryParameters.Top = BatchSize;
        });
        var users = await GetEntities<User, UserCollectionResponse>(page);
        return JArray.FromObject(users, JsonSerializer);
    }

    private async Task<JToken> GetApplications()
    {
        var page = await _client.Applications.GetAsync(requestConfig =>
        {
            requestConfig.QueryParameters.Top = BatchSize;
            requestConfig.QueryParameters.Select = new[]
            {
                "id", "appId", "displayName", "createdDateTime", "publisherDomain", "signInAudience",
                "requiredResourceAccess", "web", "spa", "api", "appRoles",
                "identifierUris", "tags", "deletedDateTime"
            };
        });
        var apps = await GetEntities<Application, ApplicationCollectionResponse>(page);
        return JArray.FromObject(apps, JsonSerializer);
    }

    private async Task<JToken> GetServicePrincipals()
    {
        // With these defaults the filter is "servicePrincipalType eq 'Application' and
        // accountEnabled eq true and not(tags/any(t:t eq
        // 'WindowsAzureActiveDirectoryIntegratedApp'))".
        string filter = SetFilterForPrincipals(true, true, true);
        List<ServicePrincipal> principals;

        try
        {
            var page = await _client.ServicePrincipals.GetAsync(reqConfig =>
            {
                reqConfig.QueryParameters.Filter = filter;
                reqConfig.QueryParameters.Top = BatchSize;
                reqConfig.QueryParameters.Select = new[]
                {
                    "id", "appId", "displayName", "accountEnabled", "servicePrincipalType",
                    "appOwnerOrganizationId", "createdDateTime", "tags"
                };
            });

            principals = await GetEntities<ServicePrincipal, ServicePrincipalCollectionResponse>(page);
        }
        catch (ODataError)
        {
            var page = await _client.ServicePrincipals.GetAsync(reqConfig =>
            {
                reqConfig.QueryParameters.Top = BatchSize;
                reqConfig.QueryParameters.Select = new[]
                {
                    "id", "appId", "displayName", "accountEnabled", "servicePrincipalType",
                    "appOwnerOrganizationId", "tags"
                };
            });

            principals = await GetEntities<ServicePrincipal, ServicePrincipalCollectionResponse>(page);
        }

        return JArray.FromObject(principals, JsonSerializer);
    }

    /// <summary>
    /// Joins the selected OData conditions with "and"; the service principal type condition is
    /// always present. Passing false for excludeManagedIdentities switches the first condition from
    /// "eq 'Application'" to "ne 'ManagedIdentity'".
    /// </summary>
    private string SetFilterForPrincipals(bool onlyEnabled = true, bool excludeManagedIdentities = true, bool excludeMicrosoftIntegratedApps = true, bool ownedOnly = false, string? displayNameStartsWith = null, string? appIdStartsWith = null)
    {
        var filters = new List<string>
        {
            excludeManagedIdentities ? "servicePrincipalType eq 'Application'" : "servicePrincipalType ne 'ManagedIdentity'"
        };

        if (onlyEnabled)
        {
            filters.Add("accountEnabled eq true");
        }

        if (ownedOnly)
        {
            // Guid.Parse throws FormatException when TenantId is not a GUID. The "D" format writes
            // it as hyphenated lowercase hex without quotes.
            var tenantOwnedOnly = Guid.Parse(_connectionOptions.TenantId);
            filters.Add($"appOwnerOrganizationId eq {tenantOwnedOnly:D}");
        }

        if (excludeMicrosoftIntegratedApps)
        {
            filters.Add("not(tags/any(t:t eq 'WindowsAzureActiveDirectoryIntegratedApp'))");
        }

        if (!string.IsNullOrWhiteSpace(displayNameStartsWith))
        {
            // Doubling single quotes keeps a value such as O'Neil inside the OData string literal,
            // written as 'O''Neil'.
            var safe = displayNameStartsWith.Replace("'", "''");
            filters.Add($"startsWith(displayName,'{safe}')");
        }

        if (!string.IsNullOrWhiteSpace(appIdStartsWith))
        {
            var safe = appIdStartsWith.Replace("'", "''");
            filters.Add($"startsWith(appId,'{safe}')");
        }

        return string.Join(" and ", filters);
    }

    private JToken WrapMembership(string groupId, List<DirectoryObject> memberships)
    {
        return new JObject { { "GroupId", groupId }, { "Members", JArray.FromObject(memberships, JsonSerializer) } };
    }

    /// <summary>
    /// Skips objects whose Id is blank or already in visited. Because visited is shared across
    /// calls, earlier sources win over later ones for the same Id.
    /// </summary>
    private void CustomAddRange(IEnumerable<DirectoryObject> objects, HashSet<string> visited, List<DirectoryObject> all)
    {
        if (objects is null)
        {
            return;
        }

        foreach (var o in objects)
        {
            if (string.IsNullOrWhiteSpace(o.Id) || !visited.Add(o.Id!))
            {
                continue;
            }
            all.Add(o);
        }
    }

    /// <summary>
    /// Returns an empty list for a null first page. Otherwise PageIterator follows each next link
    /// through the Graph client, and the callback returns true after each entity so that iteration
    /// continues to the last page.
    /// </summary>
    private async Task<List<T>> GetEntities<T, R>(R page) where T : DirectoryObject where R : BaseCollectionPaginationCountResponse, IParsable, new()
    {
        var result = new List<T>();

        if (page is null)
        {
            return result;
        }

        var pageIterator = PageIterator<T, R>.CreatePageIterator(_client, page, (entity) =>
        {
            result.Add(entity);
            return true;
        });

        await pageIterator.IterateAsync();

        return result;
    }
}
