using System.Net.Http;
using Microsoft.Extensions.Logging;
using Torlatro.Ingestion.Core.Provider.Common;
using Torlatro.Ingestion.Shared.Logging;

namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

/// <summary>
/// Shared HTTP-error handling for the connectors that call source APIs
/// directly. Call this immediately after sending a request, before reading
/// the body.
/// </summary>
public static class HttpResponseExtensions
{
    private const int MaxErrorBodySnippetLength = 2000;

    /// <summary>
    /// Throws <see cref="HttpRequestException"/> if the response is not
    /// successful. The response body is logged at <see cref="LogLevel.Debug"/>
    /// only when <paramref name="sensitiveLogging"/> is enabled; the exception
    /// message carries the log-safe request URI, the status code and the
    /// reason phrase, never the body.
    /// </summary>
    /// <exception cref="HttpRequestException">If <paramref name="response"/> is not successful.</exception>
    public static async Task EnsureSuccessOrThrowAsync(
        this HttpResponseMessage response,
        string apiName,
        ILogger logger,
        SensitiveLoggingOptions sensitiveLogging)
    {
        // Success returns without touching the body, so the caller can still read it.
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        await response.LogErrorBodyAtDebugAsync(apiName, logger, sensitiveLogging);

        // The body never goes into the exception, so callers can log or surface the message
        // without exposing response content.
        throw new HttpRequestException(
            $"{apiName} API request to '{LogSafeUri.Describe(response.RequestMessage?.RequestUri)}' failed with " +
            $"[{(int)response.StatusCode}] {response.ReasonPhrase}.",
            inner: null, statusCode: response.StatusCode);
    }

    /// <summary>
    /// Logs (at <see cref="LogLevel.Debug"/>) a truncated snippet of a
    /// non-success response body for diagnostics — only when
    /// <paramref name="sensitiveLogging"/> is enabled. Use this on its own when a
    /// non-success response is handled by the caller without throwing.
    /// </summary>
    public static async Task LogErrorBodyAtDebugAsync(
        this HttpResponseMessage response,
        string apiName,
        ILogger logger,
        SensitiveLoggingOptions sensitiveLogging,
        CancellationToken cancellationToken = default)
    {
        // A null options object counts as disabled, so the body is not read at all.
        if (response.IsSuccessStatusCode || sensitiveLogging == null || !sensitiveLogging.Enabled)
        {
            return;
        }

        // The whole body is read before truncation; the limit bounds only what reaches the log,
        // not memory.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // Bound the amount of body text that reaches the log.
        var snippet = body.Length > MaxErrorBodySnippetLength
            ? body.Substring(0, MaxErrorBodySnippetLength)
            : body;

        logger.LogDebug(
            "{ApiName} API request to '{RequestUri}' failed with [{StatusCode}]. Response body: {ResponseBody}",
            apiName,
            LogSafeUri.Describe(response.RequestMessage?.RequestUri),
            (int)response.StatusCode,
            snippet);
    }
}
