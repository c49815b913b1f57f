namespace Torlatro.Ingestion.Core.ExternalClient;

/// <summary>
/// Classifies delivery results; the names are the outcome kinds callers branch on.
/// </summary>
public enum WebhookDeliveryKind
{
    SUCCESS,
    SERVICE_UNAVAILABLE,
    TRANSIENT_FAILURE,
    AUTH_REJECTION,
    PERMANENT_FAILURE
}
