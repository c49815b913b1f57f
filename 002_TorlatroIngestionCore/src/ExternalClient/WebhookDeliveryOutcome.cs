namespace Torlatro.Ingestion.Core.ExternalClient;

// Classified outcome of a single webhook POST:
//   SUCCESS             — delivered.
//   SERVICE_UNAVAILABLE — endpoint unmappable (a bare 404).
//   TRANSIENT_FAILURE   — 5xx, 408, 429, or a network-level failure; re-attemptable.
//   AUTH_REJECTION      — 401/403.
//   PERMANENT_FAILURE   — DATA_SOURCE_NOT_FOUND or any other unclassified status.
public enum WebhookDeliveryKind
{
    SUCCESS,
    SERVICE_UNAVAILABLE,
    TRANSIENT_FAILURE,
    AUTH_REJECTION,
    PERMANENT_FAILURE,
}

// Carries both the classification and the HTTP status + reason/code.
public sealed record WebhookDeliveryOutcome(WebhookDeliveryKind Kind, int? StatusCode, string? Error, string? Code = null)
{
    /// <summary>
    /// Always reports 200, whatever 2xx status the server actually returned.
    /// </summary>
    public static WebhookDeliveryOutcome Success { get; } = new(WebhookDeliveryKind.SUCCESS, 200, null);

    public static WebhookDeliveryOutcome ServiceUnavailable(int statusCode, string? error, string? code = null) =>
        new(WebhookDeliveryKind.SERVICE_UNAVAILABLE, statusCode, error, code);

    /// <summary>
    /// Only Transient accepts a null status, used when no response arrived; Permanent may carry a
    /// synthetic 400 for non-HTTP errors.
    /// </summary>
    public static WebhookDeliveryOutcome Transient(int? statusCode, string? error, string? code = null) =>
        new(WebhookDeliveryKind.TRANSIENT_FAILURE, statusCode, error, code);

    public static WebhookDeliveryOutcome AuthRejection(int statusCode, string? error, string? code = null) =>
        new(WebhookDeliveryKind.AUTH_REJECTION, statusCode, error, code);

    public static WebhookDeliveryOutcome Permanent(int statusCode, string? error, string? code = null) =>
        new(WebhookDeliveryKind.PERMANENT_FAILURE, statusCode, error, code);
}
