/*
 * Keeps one EventStoreDB stream subscription alive on a background task. Run starts InnerRun,
 * which waits the start delay and then loops. Each pass subscribes, retrying forever with capped
 * backoff and each attempt bounded by the subscribe timeout. It then passes each event message to
 * the subscription client, and after a drop it logs and subscribes again. Once the token is
 * cancelled, it drains dispatches, saves the checkpoint, and completes the task that Stop returns.
 * Expected order: construct, optionally TryConnection, Run, then cancel the token and await Stop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Torlatro.Ingestion.Communication.Core.Interfaces;
using EventStore.Client;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;

namespace Torlatro.Ingestion.Communication.Core;

public sealed class SubscriptionHandler
{
    /// <summary>
    /// Two retries mean at most three connection probes, with waits of 2s and 4s.
    /// </summary>
    private const int SubscriptionRetryCount = 2;

    private readonly ILogger<SubscriptionHandler> _logger;
    private readonly ISubscriptionClient _subscriptionClient;
    private readonly EventStoreSubscription _eventSubscription;
    private readonly TimeSpan _subscriptionStartDelay;
    private readonly TimeSpan _subscribeTimeout;
    /// <summary>
    /// Completed in the finally block, so Stop's task completes however InnerRun ends and never
    /// faults.
    /// </summary>
    private readonly TaskCompletionSource _completionSource = new();

    private readonly AsyncRetryPolicy _foreverPolicy;
    private readonly AsyncRetryPolicy _retryPolicy;
    /// <summary>
    /// Set by Run before InnerRun starts; InnerRun and Subscribe read it. Until Run assigns it, it
    /// is the default token, which is never cancelled.
    /// </summary>
    private CancellationToken _cancellationToken;

    public SubscriptionHandler(
        ILogger<SubscriptionHandler> logger,
        ISubscriptionClient subscriptionClient,
        EventStoreSubscription eventSubscription,
        TimeSpan subscriptionStartDelay,
        TimeSpan subscribeTimeout
    )
    {
        _logger = logger;
        _subscriptionClient = subscriptionClient;
        _eventSubscription = eventSubscription;
        _subscriptionStartDelay = subscriptionStartDelay;
        _subscribeTimeout = subscribeTimeout;

        // Subscribe until it succeeds. Cap the backoff at 30s or it grows to years.
        _foreverPolicy = Policy
            .Handle<Exception>()
            .WaitAndRetryForeverAsync(
                retry => TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, retry))),
                (ex, retry, time) =>
                {
                    // log only the 1st and then each 5th to minimize logging volume
                    if (retry == 1 || retry % 5 == 0)
                    {
                        // Logs attempts 1, 5, 10 and so on. The waits grow 2, 4, 8, 16s, then stay
                        // at 30s from attempt 5 (2^5 = 32 is capped).
                        LogFailedSubscription(retry, time, ex);
                    }
                }
            );

        // Unlike the forever policy, this gives up after two retries and rethrows to
        // TryConnection's caller.
        _retryPolicy = Policy
            .Handle<Exception>()
            .WaitAndRetryAsync(
                SubscriptionRetryCount,
                retry => TimeSpan.FromSeconds(Math.Pow(2, retry)));
    }

    /// <summary>
    /// The time logged is the wait before the next attempt, rounded to whole seconds.
    /// </summary>
    private void LogFailedSubscription(int retry, TimeSpan time, Exception ex)
    {
        _logger.LogWarning(
            "Failed to resubscribe to '{StreamName}' '{SubscriptionKey}' after {Retry} timeout '{TimeOut}' seconds, with message: '{ExceptionMessage}'",
            _eventSubscription.StreamName,
            _eventSubscription.Key,
            retry,
            $"{time.TotalSeconds:n0}",
            ex.Message
        );
    }

    public async Task TryConnection(CancellationToken token)
    {
        // The caller's token reaches both Polly and the probe, so cancelling it stops retries and
        // waits.
        await _retryPolicy.ExecuteAsync(
            ct => _subscriptionClient.TryConnection(_eventSubscription, ct),
            token);
    }

    public void Run(CancellationToken token)
    {
        _cancellationToken = token;

        // The task is discarded because InnerRun catches every exception itself; Stop is how its
        // end is observed.
        _ = Task.Run(InnerRun);
    }

    private async Task InnerRun()
    {
        try
        {
            // Cancellation during this delay goes straight to the outer catch, skipping the drain
            // and checkpoint save.
            await Task.Delay(_subscriptionStartDelay, _cancellationToken);

            // Each pass is one subscription lifetime. Reaching the end of the messages also loops
            // back to subscribe again.
            while (!_cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Disposed at the end of each pass, whether it ends by a drop, an error or
                    // cancellation.
                    await using var subscription = await Subscribe();

                    await foreach (var message in subscription.Messages.WithCancellation(_cancellationToken))
                    {
                        // Only event messages are handled; every other message kind is ignored.
                        switch (message)
                        {
                            case StreamMessage.Event(var resolvedEvent):
                                // Awaited before the next message is read. An exception here ends
                                // the pass, is logged below, and leads to a new subscription.
                                await _subscriptionClient.HandleEvent(
                                    _eventSubscription,
                                    resolvedEvent,
                                    _cancellationToken);
                                break;
                        }
                    }
                }
                catch (OperationCanceledException) { }
                catch (ObjectDisposedException) { }
                catch (Exception ex)
                {
                    // Errors are logged only outside shutdown. A new subscription follows at once,
                    // since backoff applies only when subscribing itself fails.
                    if (!_cancellationToken.IsCancellationRequested)
                    {
                        _logger.LogError(
                            ex,
                            "Subscription for stream {StreamName} with key '{SubscriptionKey}' dropped",
                            _eventSubscription.StreamName,
                            _eventSubscription.Key);
                    }
                }
            }

            // Cancellation observed at the loop boundary — drain whatever
            // handler tasks are still tracked before persisting the
            // checkpoint, so the checkpoint matches actual handler outcomes.
            await _subscriptionClient.DrainConcurrentDispatches(_eventSubscription);
            // A failure in the drain or the save reaches the outer catch below and is logged.
            await _subscriptionClient.SaveCheckpoint(_eventSubscription);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Subscription handler for stream {StreamName} '{SubscriptionKey}' terminated unexpectedly",
                _eventSubscription.StreamName,
                _eventSubscription.Key);
        }
        finally
        {
            // TrySetResult does not throw if the task is already complete.
            _completionSource.TrySetResult();
        }
    }

    /// <summary>
    /// Stop does not cancel anything. The token passed to Run must be cancelled, or this task waits
    /// until the loop ends some other way.
    /// </summary>
    public Task Stop() => _completionSource.Task;

    private async Task<EventStoreClient.StreamSubscriptionResult> Subscribe()
    {
        _logger.LogDebug("Subscribing to stream '{StreamName}' '{SubscriptionKey}'", _eventSubscription.StreamName, _eventSubscription.Key);

        // Each attempt is bounded by the subscribe timeout, and DisposeIfAbandoned receives a
        // selector for the attempt's subscription. Cancelling _cancellationToken ends the endless
        // retrying.
        var subscription = await _foreverPolicy.ExecuteAsync(
            _ => EventStoreDeadline.Run(
                    token => EventStoreDeadline.DisposeIfAbandoned(
                        _subscriptionClient.SubscribeToStream(_eventSubscription, token, _cancellationToken),
                        attempt => attempt.Subscription,
                        token),
                    _subscribeTimeout,
                    $"subscribe:{_eventSubscription.StreamName}",
                    _cancellationToken),
            _cancellationToken);

        // Recorded on the shared subscription object so the client knows the number this
        // subscription starts from.
        _eventSubscription.LastEventNumber = subscription.LastEventNumber;

        _logger.LogInformation(
            "Subscription to stream '{StreamName}' '{SubscriptionKey}' from event number {EventNumber} successfully created",
            _eventSubscription.StreamName,
            _eventSubscription.Key,
            subscription.LastEventNumber);

        // Only the stream subscription is returned; InnerRun owns it and disposes it.
        return subscription.Subscription;
    }
}
