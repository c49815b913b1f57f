/*
 * Wraps an inner HTTP handler in a retry loop. Each attempt gets its own timeout linked to the
 * caller's token. Thrown transport errors and timeouts are retried with exponential backoff, and
 * non-success answers are logged and retried when they count as transient. The four option keys
 * are read once per request, before the first attempt. A successful response can be buffered into
 * memory under a size cap, in which case its content is replaced. Responses from earlier attempts
 * are disposed, and only the final one is returned.
 */
using System.Net;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Shared;

/// <summary>
/// Retries transient HTTP failures with a per-attempt timeout and logs every non-success response.
/// Requests can turn parts of it off through their options.
/// </summary>
public sealed class LoggingRetryHttpHandler : DelegatingHandler
{
    /// <summary>Set to false to return a 429 at once instead of retrying it.</summary>
    public static readonly HttpRequestOptionsKey<bool> RetryTooManyRequestsOption = new("Torlatro.RetryTooManyRequests");

    /// <summary>Set to false to return a 5xx at once instead of retrying it.</summary>
    public static readonly HttpRequestOptionsKey<bool> RetryInternalServerErrorOption = new("Torlatro.RetryInternalServerError");

    /// <summary>Set to true to buffer the response body and fail when it is larger than the size limit.</summary>
    public static readonly HttpRequestOptionsKey<bool> BoundResponseReadOption = new("Torlatro.BoundResponseRead");

    /// <summary>The level at which a non-success response is logged (Warning when unset).</summary>
    public static readonly HttpRequestOptionsKey<LogLevel> NonSuccessLogLevelOption = new("Torlatro.NonSuccessLogLevel");

    private readonly ILogger<LoggingRetryHttpHandler> _logger;
    private readonly int _maxRetries;
    private readonly long _responseSizeLimitBytes;
    private readonly TimeSpan _perAttemptTimeout;

    public LoggingRetryHttpHandler(
        ILogger<LoggingRetryHttpHandler> logger,
        int maxRetries,
        Func<int, TimeSpan>? delayFunc,
        long responseSizeLimitBytes,
        TimeSpan perAttemptTimeout)
    {
        _logger = logger;
        _maxRetries = maxRetries;
        _responseSizeLimitBytes = responseSizeLimitBytes;
        _perAttemptTimeout = perAttemptTimeout;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // A missing retry option counts as true and a missing bound option as false. For example,
        // a request that sets only RetryTooManyRequestsOption to false still retries 5xx
        // responses.
        var retryTooMany = !request.Options.TryGetValue(RetryTooManyRequestsOption, out var tooMany) || tooMany;
        var retryServerError = !request.Options.TryGetValue(RetryInternalServerErrorOption, out var serverError) || serverError;
        var bounded = request.Options.TryGetValue(BoundResponseReadOption, out var bound) && bound;
        var level = request.Options.TryGetValue(NonSuccessLogLevelOption, out var l) ? l : LogLevel.Warning;

        // attempt counts the retries made so far, so with maxRetries 3 there are at most four
        // sends.
        for (var attempt = 0; ; attempt++)
        {
            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The timeout cancels only this attempt, while the caller's token still cancels the
            // whole call.
            attemptCts.CancelAfter(_perAttemptTimeout);
            HttpResponseMessage response;
            // The catch filter retries only HttpRequestException and OperationCanceledException,
            // and only while retries remain and the caller has not cancelled. A per-attempt
            // timeout is therefore retried, while caller cancellation and any other exception
            // propagate.
            try
            {
                response = await base.SendAsync(request, attemptCts.Token);
            }
            catch (Exception e) when (attempt < _maxRetries && !cancellationToken.IsCancellationRequested
                                      && e is HttpRequestException or OperationCanceledException)
            {
                _logger.LogWarning(e, "HTTP {Method} {Uri} failed on attempt {Attempt}; retrying", request.Method, request.RequestUri, attempt + 1);
                await Task.Delay(Backoff(attempt + 1), cancellationToken);
                continue;
            }

            if (response.IsSuccessStatusCode)
            {
                if (bounded)
                {
                    // Buffering runs outside the try, so an oversized body fails the call without
                    // a retry.
                    await BufferBoundedAsync(response, cancellationToken);
                }
                return response;
            }

            _logger.Log(level, "HTTP {Method} {Uri} answered {StatusCode} on attempt {Attempt}",
                request.Method, request.RequestUri, (int)response.StatusCode, attempt + 1);

            // && binds tighter than ||, so 408 Request Timeout is always transient whatever the
            // options say. 429 follows only its own option, and 5xx only the server-error option.
            var transient = response.StatusCode == HttpStatusCode.TooManyRequests
                ? retryTooMany
                : (int)response.StatusCode >= 500 && retryServerError || response.StatusCode == HttpStatusCode.RequestTimeout;
            // When retries are used up, the failed response is returned rather than thrown.
            if (!transient || attempt >= _maxRetries)
            {
                return response;
            }

            // Only the delta form of Retry-After is used; a date form or a missing header falls
            // back to the backoff.
            var delay = response.Headers.RetryAfter?.Delta ?? Backoff(attempt + 1);
            // The response is disposed before the wait, because only the final response reaches
            // the caller.
            response.Dispose();
            await Task.Delay(delay, cancellationToken);
        }
    }

    /// <summary>
    /// attempt + 1 is passed in, so the waits after the first, second and third failures are 2, 4
    /// and 8 seconds.
    /// </summary>
    private static TimeSpan Backoff(int attempt) => TimeSpan.FromSeconds(Math.Pow(2, attempt));

    private async Task BufferBoundedAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var buffer = new MemoryStream();
        await using (var body = await response.Content.ReadAsStreamAsync(ct))
        {
            var chunk = new byte[81920];
            int read;
            while ((read = await body.ReadAsync(chunk, ct)) > 0)
            {
                // Checked before each write, so the buffer never exceeds the limit. With a limit
                // of 100000, a first 81920-byte chunk is kept, and a second full chunk (163840
                // bytes in total) throws.
                if (buffer.Length + read > _responseSizeLimitBytes)
                {
                    throw new HttpRequestException($"The response is larger than {_responseSizeLimitBytes} bytes.");
                }
                buffer.Write(chunk, 0, read);
            }
        }

        // The buffer is rewound so the new content reads from the start. The original content
        // headers are copied across without validation.
        buffer.Position = 0;
        var content = new StreamContent(buffer);
        foreach (var header in response.Content.Headers)
        {
            content.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }
        response.Content = content;
    }
}
