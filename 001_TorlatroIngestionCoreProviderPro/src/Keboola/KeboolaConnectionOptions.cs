using System;
using System.Collections.Generic;
using System.Text;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Keboola;

public sealed class KeboolaConnectionOptions : ConnectionOptionsBase
{
    /// <summary>
    /// Token is kept out of record ToString, so logging a ProjectToken never prints the secret.
    /// </summary>
    public sealed record ProjectToken(int Id, string Name, string Token)
    {
        /// <summary>
        /// The record compiler calls this override, and returning true marks members as written.
        /// </summary>
        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Id = ");
            builder.Append(Id.ToString());
            builder.Append(", Name = ");
            builder.Append(Name);
            builder.Append(", Token = ***");
            return true;
        }
    }

    /// <summary>
    /// Keboola Connection (KBC) Storage API base URL — defaults to the AWS deployment (<c>https://connection.keboola.com</c>) when unset.
    /// Each project / region has its own host (<c>*.keboola.cloud</c> for the old platform,
    /// <c>*.&lt;region&gt;.keboola.com</c> for the new platform), so this is a per-connection setting.
    /// A trailing slash and a trailing <c>/v2/storage</c> are tolerated and normalised.
    /// </summary>
    public string ApiUrl { get; init; } = "https://connection.keboola.com";

    /// <summary>
    /// Keboola Management API v2 host (Jobs API) — defaults to <see cref="ApiUrl"/> when unset, but on the
    /// newer multi-tenant platform the jobs API lives on its own host (e.g. <c>https://jobs.eu-central-1.keboola.com</c>
    /// while <see cref="ApiUrl"/> points at <c>https://connection.eu-central-1.keboola.com</c>). Set this whenever the two differ.
    /// </summary>
    public string? JobsUrl { get; init; }


    /// <summary>
    /// Keboola Organization ID — scopes the token listing to this organization
    /// (<c>GET /manage/organizations/&lt;id&gt;/tokens</c>) and names it in the ingestion metadata.
    /// Required for the run token inventory (the listing endpoint is organization-scoped).
    /// </summary>
    public string? OrganizationId { get; init; }

    /// <summary>
    /// Keboola Organization Management Token (Bearer) — grants access to all projects in the
    /// organization. Used ONLY to enumerate project tokens via the Management API
    /// (<c>GET /manage/organizations/&lt;id&gt;/tokens</c> — note: plural <c>organizations</c>; the
    /// singular <c>organization</c> path is not a real endpoint and answers 404). Never uploaded.
    /// Required for the run token inventory.
    /// </summary>
    [SensitiveInfo]
    public string? OrganizationToken { get; init; }

    /// <summary>
    /// Tokens inside these entries are masked by ToDictionary, not by an attribute.
    /// </summary>
    public IReadOnlyCollection<ProjectToken>? Projects { get; init; }

    public override IDictionary<string, object> ToDictionary()
    {
        var dict = base.ToDictionary();

        // Only a JArray is handled: if the base class emits another shape, tokens pass through
        // unmasked.
        if (dict.TryGetValue(nameof(Projects), out var projectsValue)
            && projectsValue is JArray projectsArray)
        {
            foreach (var item in projectsArray)
            {
                // Non-object entries are skipped rather than failing the whole dictionary.
                if (item is not JObject tokenObject)
                {
                    continue;
                }

                // Case-insensitive, so "token" or "TOKEN" emitted by any serializer casing is
                // still masked.
                var tokenProperty = tokenObject.Property(nameof(ProjectToken.Token), StringComparison.OrdinalIgnoreCase);

                if (tokenProperty is not null)
                {
                    // Masks in place, so the value in the returned dictionary never holds the real
                    // token.
                    tokenProperty.Value = SensitiveInformation;
                }
            }
        }

        return dict;
    }
}
