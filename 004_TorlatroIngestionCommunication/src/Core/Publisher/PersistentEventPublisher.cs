/*
 * Appends events to an EventStoreDB stream. If the append still fails after retries, it hands the
 * whole batch to the event storage service as one JSON record for later publishing. The stream
 * name goes through the name resolver, and the type key defaults to the mapper's name for TEvent,
 * so one key covers every event in a batch. Each attempt runs through EventStoreAppend with the
 * configured per-operation timeout, wrapped in the default retry policy.
 */
using Torlatro.Ingestion.Communication.Configuration;
using Torlatro.Ingestion.Communication.Core.Interfaces;
using Torlatro.Ingestion.Communication.Core.Publisher.Storage;
using Torlatro.Ingestion.Shared;
using EventStore.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Polly;

namespace Torlatro.Ingestion.Communication.Core.Publisher;

public sealed class PersistentEventPublisher : IEventPublisher
{
    private readonly ILogger<PersistentEventPublisher> _logger;

    private readonly IEventStreamNameResolver _eventStreamNameResolver;

    private readonly IEventStoreClientFactory _eventStoreClientFactory;

    private readonly IEventStorageService _eventStorageService;

    private readonly TimeSpan _operationTimeout;

    public PersistentEventPublisher(
        ILogger<PersistentEventPublisher> logger,
        IEventStreamNameResolver eventStreamNameResolver,
        IEventStoreClientFactory eventStoreClientFactory,
        IEventStorageService eventStorageService,
        IOptions<EventStoreDbConfig> config)
    {
        _logger = logger;
        _eventStreamNameResolver = eventStreamNameResolver;
        _eventStoreClientFactory = eventStoreClientFactory;
        _eventStorageService = eventStorageService;
        // Read once at construction; later configuration changes don't affect an existing
        // publisher.
        _operationTimeout = TimeSpan.FromSeconds(config.Value.OperationTimeoutSeconds);
    }

    public Task Publish<TEvent>(string streamName, TEvent @event, string? eventTypeKey = null)
        where TEvent : IEvent
    {
        // Wraps the single event in a one-element array so it takes the batch path.
        return Publish(streamName, new[] { @event }, eventTypeKey);
    }

    public async Task Publish<TEvent>(string streamName, IReadOnlyCollection<TEvent> events, string? eventTypeKey = null)
        where TEvent : IEvent
    {
        streamName = _eventStreamNameResolver.Get(streamName);
        // An empty batch returns before touching the store or the fallback storage.
        if (events.Count == 0)
        {
            return;
        }

        if (eventTypeKey == null)
        {
            eventTypeKey = EventTypeMapper.ToName<TEvent>();
        }

        // Converted once outside the retry, so every attempt sends the same EventData list.
        var eventData = events.Select(e => EventConverter.ToJsonEventData(e, eventTypeKey)).ToList();
        try
        {
            await RetryPolicy.Default.ExecuteAsync(async () =>
            {
                var response = await EventStoreAppend.Run(
                    _eventStoreClientFactory,
                    0,
                    (client, token) => client.AppendToStreamAsync(streamName, StreamState.Any, eventData, cancellationToken: token),
                    _operationTimeout,
                    "append:" + streamName,
                    CancellationToken.None);
                _logger.LogInformation(
                    "Published event {@EventType} to stream {@Stream} with number: {@EventNumber}",
                    eventTypeKey,
                    streamName,
                    response.NextExpectedStreamRevision.ToUInt64());
            });
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Failed to publish event {@EventType} to stream {@Stream}", eventTypeKey, streamName);
            // Stores the whole batch as a Newtonsoft JSON array under the resolved stream name; if
            // Save throws, the exception reaches the caller.
            await _eventStorageService.Save(streamName, eventTypeKey, JsonConvert.SerializeObject(events));
            _logger.LogInformation(e, "Event {@EventType}-{@Stream} saved to database for later publish", eventTypeKey, streamName);
        }
    }
}
