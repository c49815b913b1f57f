namespace Torlatro.Ingestion.Shared.Common;
/// <summary>
/// Request-header name used to carry the ingestion correlation id across the
/// HTTP client / server boundary. The id is generated where the originating
/// entrypoint executes and reused verbatim by every downstream
/// service so failures can be triaged end-to-end from one log search.
/// </summary>
public static class CorrelationHeader
{
    /// <summary>
    /// HTTP header names compare case-insensitively, so a receiver may see this name in another
    /// casing.
    /// </summary>
    public const string Name = "X-Torlatro-Correlation-Id";
}
