/*
 * Appends events to EventStoreDB streams as JSON. Each call resolves the stream name and
 * serializes every event under one type key. The whole batch then goes in a single append under
 * StreamState.Any. A Polly policy retries the append with 2s and 4s waits, and each attempt is
 * bounded by the configured operation timeout rather than a caller token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torlatro.Ingestion.Communication.Configuration;
using Torlatro.Ingestion.Communication.Core.Interfaces;
using EventStore.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Polly;

namespace Torlatro.Ingestion.Communication.Core.Publisher;

public sealed class EventPublisher : IEventPublisher
{
    /// <summary>
    /// Counts retries after the first attempt, so there are at most three attempts, with waits of
    /// 2^1 = 2s and 2^2 = 4s.
    /// </summary>
    private const int PublishRetryCount = 2;

    private readonly ILogger<EventPublisher> _logger;
    private readonly IEventStreamNameResolver _eventStreamNameResolver;
    private readonly IEventStoreClientFactory _eventStoreClientFactory;
    private readonly TimeSpan _operationTimeout;

    public EventPublisher(
        ILogger<EventPublisher> logger,
        IEventStreamNameResolver eventStreamNameResolver,
        IEventStoreClientFactory eventStoreClientFactory,
        IOptions<EventStoreDbConfig> config)
    {
        _logger = logger;
        _eventStreamNameResolver = eventStreamNameResolver;
        _eventStoreClientFactory = eventStoreClientFactory;
        // The configured seconds are converted once here, and the same timeout applies to every
        // attempt.
        _operationTimeout = TimeSpan.FromSeconds(config.Value.OperationTimeoutSeconds);
    }

    public async Task Publish<TEvent>(string streamName, TEvent @event, string? eventTypeKey = null)
        where TEvent : IEvent
    {
        // A single event takes the batch path as a one-element array.
        await Publish(streamName, new[] { @event }, eventTypeKey);
    }

    public async Task Publish<TEvent>(
        string streamName,
        IReadOnlyCollection<TEvent> events,
        string? eventTypeKey = null
    )
        where TEvent : IEvent
    {
        // The name is resolved before the empty check, so the resolver runs even for an empty
        // batch, which then returns without touching the store.
        streamName = _eventStreamNameResolver.Get(streamName);

        if (events.Count == 0)
        {
            return;
        }

        // One key labels every event in the batch. By default it is TEvent's mapped name, such as
        // "A_B_Foo".
        eventTypeKey ??= EventTypeMapper.ToName<TEvent>();

        // Materialized once outside the retry lambda, so every attempt sends these same EventData
        // instances instead of rebuilding them.
        var eventData = events.Select(e => EventConverter.ToJsonEventData(e, eventTypeKey)).ToArray();

        // EventStoreDB appends are idempotent under a dedup ID (EventId is generated during
        // EventData creation), and under StreamState.Any the server-side dedup window
        // lets a retry on ack timeout return the same EventNumber without
        // duplicating the write. Keep the 2 retries for transient gRPC/connection failures.
        var policy = Policy
            .Handle<Exception>()
            .WaitAndRetryAsync(
                PublishRetryCount,
                retry => TimeSpan.FromSeconds(Math.Pow(2, retry)),
                onRetry: (ex, time) =>
                {
                    _logger.LogWarning(
                        ex,
                        "Failed to publish event {@EventType}, retrying in {TimeOut}s: {ExceptionMessage}",
                        eventTypeKey,
                        $"{time.TotalSeconds:n1}",
                        ex.Message
                    );
                }
            );

        // The policy handles any exception, so every failure is retried. After the second retry
        // fails, the exception propagates to the caller.
        await policy.ExecuteAsync(async () =>
        {
            // No caller token flows in: CancellationToken.None is passed, and the operation
            // timeout is the only limit given to the append.
            var result = await EventStoreAppend.Run(
                _eventStoreClientFactory,
                0,
                (client, token) => client.AppendToStreamAsync(
                    streamName,
                    StreamState.Any,
                    eventData,
                    cancellationToken: token),
                _operationTimeout,
                $"append:{streamName}",
                CancellationToken.None
            );

            // Logged once per batch with the revision the append result reports, not once per
            // event.
            _logger.LogInformation(
                "Published event {@EventType} number: {@EventNumber}",
                eventTypeKey,
                result.NextExpectedStreamRevision.ToUInt64()
            );
        });
    }
}
