/*
 * Declares the outbound webhook operations. Each takes a target URL, a bearer token and an
 * optional cancellation token. They send content, deliver content and return a
 * WebhookDeliveryOutcome, or probe the endpoint, returning a ResultVm, a ResultVm with an optional
 * DateTimeOffset, or a bool.
 */
using Torlatro.Ingestion.Core.Infrastructure;

namespace Torlatro.Ingestion.Core.ExternalClient;

public interface IWebhookClient
{
    Task SendContent<TValue>(TValue content, string webhookUrl, string bearerToken, CancellationToken ct = default);
    Task<ResultVm> TryProbe(string webhookUrl, string bearerToken, CancellationToken ct = default);

    Task<ResultVm<DateTimeOffset?>> TryProbeWithClock(string webhookUrl, string bearerToken, CancellationToken ct = default);
    Task<WebhookDeliveryOutcome> Deliver<TValue>(TValue content, string webhookUrl, string bearerToken, CancellationToken ct = default);

    Task<bool> TryPing(string webhookUrl, string bearerToken, CancellationToken ct = default);
}
