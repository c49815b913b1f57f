/*
 * Fetches one Unity Catalog table over REST and reduces the HTTP result to an outcome, passing the
 * body on only for 200.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Databricks;

public sealed partial class DatabricksProcessor
{
    private async Task<(TableGetOutcome, JObject)> GetTableOutcome(string catalog, string schema, string table)
    {
        try
        {
            // The joined name is escaped as one path segment, so a slash inside a part is
            // percent-encoded.
            var (status, body) = await RestGet(
                "/api/2.1/unity-catalog/tables/" + Uri.EscapeDataString($"{catalog}.{schema}.{table}"),
                new Dictionary<string, string> { ["include_browse"] = "true" },
                false);

            // Unlisted codes such as 500 fall to Failed.
            return status switch
            {
                200 => (TableGetOutcome.Ok, body),
                403 => (TableGetOutcome.Denied, null),
                404 => (TableGetOutcome.NotFound, null),
                400 => (TableGetOutcome.Rejected, null),
                _ => (TableGetOutcome.Failed, null),
            };
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is IOException)
        {
            // Transport and timeout errors count as Failed; other exceptions propagate.
            return (TableGetOutcome.Failed, null);
        }
    }
}
