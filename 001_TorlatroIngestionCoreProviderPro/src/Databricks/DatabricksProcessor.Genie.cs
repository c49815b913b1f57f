/*
 * Pages through the workspace's Genie spaces 100 at a time. For each space it makes four more
 * reads: the space detail with its serialized content, the data room, the instructions and the
 * curated questions. Their fields are merged into one space record. Tables named by the room or
 * the serialized space become dependencies of the space, and each curated question becomes a
 * sample-query record parented to the space's unique id. A failed listing page aborts the whole
 * fetch, while a failed per-space read only leaves fields empty.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Databricks.Entity;
using Newtonsoft.Json.Linq;
using System.Net;

namespace Torlatro.Ingestion.Core.Provider.Providers.Databricks;

public sealed partial class DatabricksProcessor
{
    private async Task<(List<DatabricksGenieSpace>, List<DatabricksGenieSampleQuery>)> FetchGenie()
    {
        var spaces = new List<DatabricksGenieSpace>();
        var queries = new List<DatabricksGenieSampleQuery>();
        string? pageToken = null;

        do
        {
            var qp = new Dictionary<string, string> { ["page_size"] = "100" };
            if (pageToken is not null) qp["page_token"] = pageToken;

            var (status, json) = await RestGet("/api/2.0/genie/spaces", qp, true);
            if (status == 403) throw new DatabricksAccessDeniedException($"Listing Genie spaces returned 403 (access denied).");
            // This is checked after 403 but before the generic non-200 guard, so a feature
            // disabled in the workspace raises its own exception type instead of
            // HttpRequestException.
            if (IsFeatureNotAvailable(status, json)) throw new DatabricksFeatureNotAvailableException($"Listing Genie spaces returned {status} {json?["error_code"]}: not available in this workspace.");
            // Without this guard, a non-200 response would yield an empty
            // space list and the diff would read it as "all existing genie
            // spaces are gone", deleting them all.
            if (status != (int)HttpStatusCode.OK)
                throw new HttpRequestException(
                    $"Listing Genie spaces returned {status}; failing the run instead of diffing them " +
                    "away as deletions.");
            // A 200 reply without a "spaces" array is treated as an empty page, not as an error.
            var rows = json?["spaces"] as JArray ?? new JArray();

            foreach (var space in rows)
            {
                var spaceId = space["space_id"]?.ToString() ?? "";
                // A listing row with no space_id still produces a record, keyed by an empty id.
                var uid = $"gs:{_workspaceId}|#|{spaceId}";

                // The detail reads are independent probes — any of them can
                // come back empty while the others succeed; the artifact is
                // then built from whatever was returned.
                var (_, detail) = await RestGet($"/api/2.0/genie/spaces/{spaceId}", new Dictionary<string, string> { ["include_serialized_space"] = "true" }, true);
                var (_, room) = await RestGet($"/api/2.0/data-rooms/{spaceId}", null, true);
                var (_, instructions) = await RestGet($"/api/2.0/data-rooms/{spaceId}/instructions", null, true);
                var (_, questions) = await RestGet($"/api/2.0/data-rooms/{spaceId}/curated-questions", null, true);

                // Each field prefers the detail response, then the data-room response; only the
                // title falls back further, to the listing row itself.
                var title       = detail?["title"]?.ToString()
                               ?? room?["display_name"]?.ToString()
                               ?? space["title"]?.ToString();
                // Unlike the other fields, an empty detail description also falls through to the
                // room's suggestion_description; elsewhere only a missing value falls through.
                var description = detail?["description"]?.ToString() is { Length: > 0 } gd
                    ? gd : room?["suggestion_description"]?.ToString();
                var warehouseId = detail?["warehouse_id"]?.ToString()
                               ?? room?["warehouse_id"]?.ToString();
                var parentPath = detail?["parent_path"]?.ToString();
                var runAsType  = room?["run_as_type"]?.ToString();
                var instructionText = instructions?["instruction"]?.ToString()
                                   ?? instructions?["instructions"]?.ToString()
                                   ?? instructions?["text"]?.ToString();

                var createdAt  = EpochMsToIso(room?["created_timestamp"]);
                var updatedAt  = EpochMsToIso(room?["last_updated_timestamp"]);

                spaces.Add(new DatabricksGenieSpace
                {
                    UniqueId    = uid,
                    ParentKey   = $"mst:{_metastoreId}",
                    Title       = TruncateName(title, spaceId),
                    SpaceId     = spaceId,
                    Description = description,
                    WarehouseId = warehouseId,
                    ParentPath  = parentPath,
                    RunAsType   = runAsType,
                    Instructions = instructionText,
                    CreatedAt   = createdAt,
                    UpdatedAt   = updatedAt,
                    WebUrl      = UrlGenieSpace(spaceId),
                });

                // Tables referenced by the space (data room identifiers plus
                // the classic serialized space) become space-scoped dependencies.
                var tableRefs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The set ignores case, so "Main.Sales.Orders" from the room and
                // "main.sales.orders" from the serialized space yield one dependency.
                foreach (var t in room?["table_identifiers"] as JArray ?? new JArray()) tableRefs.Add(t.ToString());
                tableRefs.UnionWith(SerializedSpaceTables(detail?["serialized_space"]?.ToString()));
                foreach (var fqn in tableRefs)
                {
                    // Only three-part names are linked: "main.sales.orders" splits into main,
                    // sales and orders, while "sales.orders" or a four-part name is skipped.
                    if (fqn.Count(c => c == '.') != 2) continue;
                    var p = fqn.Split('.');
                    AddDependency(ResolveTableKey(p[0], p[1], p[2]), uid);
                }

                // The counter advances only for questions lacking both id and question_id. Id-less
                // questions therefore get q0, q1 and so on in response order, which stays stable
                // only while that order does.
                var qi = 0;
                var arr = questions?["curated_questions"] as JArray
                       ?? questions?["questions"] as JArray
                       ?? new JArray();
                foreach (var q in arr)
                {
                    var qid      = q["id"]?.ToString()
                                ?? q["question_id"]?.ToString()
                                ?? $"q{qi++}";  // fallback for deterministic identity
                    // The question text falls back from "question" to "text" to "title"; the SQL
                    // likewise falls back from "sql" to "query".
                    var qText    = q["question"]?.ToString() ?? q["text"]?.ToString() ?? q["title"]?.ToString();

                    queries.Add(new DatabricksGenieSampleQuery
                    {
                        UniqueId  = $"gsq:{_workspaceId}|#|{spaceId}|#|{qid}",
                        ParentKey = uid,
                        Question  = TruncateName(qText, qid),
                        Sql       = q["sql"]?.ToString() ?? q["query"]?.ToString(),
                    });
                }
            }

            // The loop stops when a page has no next_page_token or an empty one.
            pageToken = json?["next_page_token"]?.ToString();
        } while (!string.IsNullOrEmpty(pageToken));

        return (spaces, queries);
    }

    internal enum TableGetOutcome
    {
        Ok,
        Denied,
        NotFound,
        Rejected,
        Failed,
    }
}
