/*
 * Holds one webhook error code constant, DATA_SOURCE_NOT_FOUND.
 */
namespace Torlatro.Ingestion.Core.ExternalClient;

public static class IngestionWebhookErrorCodes
{
    public const string DataSourceNotFound = "DATA_SOURCE_NOT_FOUND";
}
