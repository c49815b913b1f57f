using System.Net;

namespace Torlatro.Ingestion.Core.Provider.Operation;

// The Google API error rules of BigQueryOperation, kept apart from its other parts because the BigQuery
// provider asks them too and builds before the operation joins.
public sealed partial class BigQueryOperation
{
    /// <summary>
    /// Error reason strings matched case-insensitively.
    /// </summary>
    private static readonly HashSet<string> TransientReasons = new(StringComparer.OrdinalIgnoreCase)
    {
        "rateLimitExceeded",
        "userRateLimitExceeded",
        "quotaExceeded",
        "backendError",
        "jobBackendError",
        "internalError",
        "jobInternalError",
        "jobRateLimitExceeded",
        "tableUnavailable",
    };

    /// <summary>
    /// Whether the error carries the <c>quotaExceeded</c> reason.
    /// </summary>
    internal static bool IsQuotaExceeded(Google.GoogleApiException e)
        => e.Error?.Errors?.Any(x => string.Equals(x.Reason, "quotaExceeded", StringComparison.OrdinalIgnoreCase)) ?? false;

    /// <summary>
    /// Rate limits and server-side failures: HTTP 429, HTTP 5xx or one of the transient error reasons.
    /// </summary>
    internal static bool IsTransientApiError(Google.GoogleApiException e)
        => e.HttpStatusCode is HttpStatusCode.TooManyRequests ||
           (int)e.HttpStatusCode >= 500 ||
           e.Error?.Errors?.Any(x => x.Reason is not null && TransientReasons.Contains(x.Reason)) is true;
}
