using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Metabase;

public partial class MetabaseProcessor
{
    /// <summary>
    /// Compiled SQL paired with the failures collected while compiling it; an empty list means none
    /// were recorded.
    /// </summary>
    private sealed record CompileOutcome(string Sql, IReadOnlyList<string> Failures);

    /// <summary>
    /// Per-insert outcome: the response status and the parsed response body.
    /// </summary>
    private readonly record struct DiscoveryResponse(string Status, JToken? Body);
}
