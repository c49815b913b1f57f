/*
 * Declares a forwarding client with flags for enablement and for a usable target, target URI
 * building from a path and query, and HTTP request sending.
 */
namespace Torlatro.Ingestion.Core.Migration;

public interface IMigrationForwardingClient
{
    bool HasUsableTarget { get; }

    bool IsEnabled { get; }

    Uri BuildTargetUri(string path, string query);

    Task<HttpResponseMessage> Send(HttpRequestMessage request, CancellationToken ct);
}
