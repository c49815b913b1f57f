using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http.Resilience;
using Polly;
using Polly.Retry;

namespace Torlatro.Ingestion.Shared;

/// <summary>
/// The retry policies shared by the parts: one for plain async work, one for typed and named HttpClients.
/// </summary>
public static class RetryPolicy
{
    /// <summary>Three retries with exponential back-off for any exception.</summary>
    public static AsyncRetryPolicy Default { get; } = Policy
        .Handle<Exception>(e => e is not OperationCanceledException)
        .WaitAndRetryAsync(3, attempt => TimeSpan.FromMilliseconds(200 * Math.Pow(2, attempt)));

    /// <summary>
    /// Retries transient HTTP failures (5xx, 408, 429 and network errors) up to <paramref name="maxRetryCount"/> times.
    /// <paramref name="timeout"/> bounds each attempt.
    /// </summary>
    public static IHttpClientBuilder AddDefaultHttpResilience(this IHttpClientBuilder builder, int maxRetryCount = 3, TimeSpan? timeout = null)
    {
        builder.AddResilienceHandler("default", pipeline =>
        {
            pipeline.AddRetry(new HttpRetryStrategyOptions
            {
                MaxRetryAttempts = maxRetryCount,
                BackoffType = DelayBackoffType.Exponential,
                UseJitter = true
            });
            if (timeout is { } perAttempt)
            {
                pipeline.AddTimeout(perAttempt);
            }
        });
        return builder;
    }
}
