/*
 * Logs every HTTP request a client sends: its start and response at Debug, and its failure at
 * Warning with the exception and the elapsed time. The URI is always rendered through
 * LogSafeUri.Describe, and the status code is logged as its number.
 */
using Microsoft.Extensions.Http.Logging;
using Microsoft.Extensions.Logging;
using Torlatro.Ingestion.Shared.Logging;

namespace Torlatro.Ingestion.Core.Provider.Common.Logging;

/// <summary>
/// Logs each request of a client with its URI rendered by LogSafeUri, so query values such as
/// tokens do not reach the log.
/// </summary>
public sealed class CustomHttpLogger(ILogger<CustomHttpLogger> logger) : IHttpClientLogger
{
    public object? LogRequestStart(HttpRequestMessage request)
    {
        logger.LogDebug("Sending HTTP request {Method} {Uri}", request.Method, Describe(request));
        // No per-request state is kept, so the context passed back to LogRequestStop and
        // LogRequestFailed is always null.
        return null;
    }

    public void LogRequestStop(object? context, HttpRequestMessage request, HttpResponseMessage response, TimeSpan elapsed) =>
        logger.LogDebug("Received HTTP response {Method} {Uri} - {StatusCode} in {Elapsed}ms",
            request.Method, Describe(request), (int)response.StatusCode, elapsed.TotalMilliseconds);

    public void LogRequestFailed(object? context, HttpRequestMessage request, HttpResponseMessage? response, Exception exception, TimeSpan elapsed) =>
        logger.LogWarning(exception, "HTTP request {Method} {Uri} failed after {Elapsed}ms",
            request.Method, Describe(request), elapsed.TotalMilliseconds);

    /// <summary>
    /// A request without a URI is logged with an empty string in place of the URI.
    /// </summary>
    private static string Describe(HttpRequestMessage request) =>
        request.RequestUri is null ? string.Empty : LogSafeUri.Describe(request.RequestUri);
}
