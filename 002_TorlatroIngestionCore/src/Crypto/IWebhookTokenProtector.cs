/*
 * Declares Protect and Unprotect for a string value, each also taking a tenant Guid.
 */
namespace Torlatro.Ingestion.Core.Crypto;

public interface IWebhookTokenProtector
{
    string Protect(string plaintext, Guid tenantUuid);

    string Unprotect(string storedValue, Guid tenantUuid);
}
