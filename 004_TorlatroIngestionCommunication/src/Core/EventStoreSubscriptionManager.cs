/*
 * Consumes events from EventStoreDB stream subscriptions, hands each one to its registered handler
 * types and records a checkpoint of how far the stream has been processed. The public
 * SubscribeToStream creates a SubscriptionHandler per stream and passes this manager in as its
 * ISubscriptionClient. The handler calls back into the explicit interface members to open the
 * subscription, handle each event, drain work and save checkpoints. Events whose handlers
 * implement IConcurrentEventHandler are queued on a per-subscription ConcurrentEventDispatcher;
 * other events run inline, optionally after waiting on a partition-barrier prefix. A
 * per-subscription InFlightTracker decides the checkpoint. Handler failures are retried, then
 * copied to a dead-letter stream.
 */
using System.Collections.Concurrent;
using Torlatro.Ingestion.Communication.Configuration;
using Torlatro.Ingestion.Communication.Core.Interfaces;
using EventStore.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Polly;

namespace Torlatro.Ingestion.Communication.Core;

/// <summary>
/// Serves both as the public entry point for starting and stopping subscriptions and as the
/// callback target that each SubscriptionHandler uses while it runs.
/// </summary>
public sealed class EventStoreSubscriptionManager(
    ILogger<EventStoreSubscriptionManager> logger,
    ILoggerFactory loggerFactory,
    IEventBus eventBus,
    IEventStoreClientFactory eventStoreClientFactory,
    ISubscriptionCheckpointStore checkpointStore,
    IEventStreamNameResolver eventStreamNameResolver,
    IServiceScopeFactory serviceScopeFactory,
    IConcurrencyLimitProvider concurrencyLimits,
    IOptions<EventStoreDbConfig> config)
    : IEventSubscriptionManager, ISubscriptionClient
{
    /// <summary>
    /// Passed to every SubscriptionHandler as its start delay.
    /// </summary>
    private static readonly TimeSpan SubscriptionStartDelay = TimeSpan.FromSeconds(3);

    // Stream that events failing their handlers are moved to.
    private const string DeadLetterStream = "dead_letter";
    private const string DeadLetterEventType = "dead-letter";

    // Transient handler failures are retried in process first;
    // dead-lettering is the last resort.
    private const int HandlerRetryCount = 2;

    /// <summary>
    /// Bounds each EventStoreDB read and append issued here, and is also passed to each
    /// SubscriptionHandler; the value is read once from configuration, in seconds.
    /// </summary>
    private readonly TimeSpan _operationTimeout = TimeSpan.FromSeconds(config.Value.OperationTimeoutSeconds);

    /// <summary>
    /// Keyed by subscription key and filled lazily by GetConcurrency on the first dispatched event.
    /// A missing entry means that subscription has not dispatched anything yet, which MarkSkipped,
    /// SaveCheckpoint and DrainConcurrentDispatches each treat as a separate case.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrencyState> _concurrency = new();
    /// <summary>
    /// Shared by every subscription of this manager, so only one stream subscription is being
    /// opened at any moment.
    /// </summary>
    private readonly SemaphoreSlim _mySemaphoreSlim = new(1, 1);
    /// <summary>
    /// Keyed by subscription key and stream name; Stop walks these values to stop every running
    /// handler.
    /// </summary>
    private readonly ConcurrentDictionary<(string Key, string StreamName), SubscriptionHandler> _subscriptions = new();
    /// <summary>
    /// One source whose token is the run lifetime of every handler started by this manager, so
    /// cancelling it in Stop reaches all subscriptions at once.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource = new();

    public async Task SubscribeToStream(string streamName, string subscriptionKey, EventStoreSubscriptionOptions subscriptionOptions, EventHandlersCollection collection, CancellationToken ct)
    {
        // Both the stream name and the subscription key go through the name resolver, so callers
        // pass unresolved names.
        streamName = GetStreamName(streamName);
        var subscription = new EventStoreSubscription(
            streamName, eventStreamNameResolver.Get(subscriptionKey), subscriptionOptions, collection, _subscriptions.Count);

        var subscriptionHandler = new SubscriptionHandler(loggerFactory.CreateLogger<SubscriptionHandler>(), this,
            subscription, SubscriptionStartDelay, _operationTimeout);

        // The connection is probed before registration, so a stream that cannot be reached throws
        // here and is never added or run.
        await subscriptionHandler.TryConnection(ct);

        // TryAdd does not replace an entry that already has the same key and stream.
        _subscriptions.TryAdd((subscription.Key, streamName), subscriptionHandler);

        // Not awaited: the handler keeps running in the background under the manager-wide token,
        // and the method returns once it has been started.
        subscriptionHandler.Run(_cancellationTokenSource.Token);
    }

    public async Task Stop()
    {
        // Cancelling first signals every handler at once, so their Stop calls below wind down in
        // parallel instead of one after another.
        await _cancellationTokenSource.CancelAsync();

        await Task.WhenAll(_subscriptions.Values.Select(x => x.Stop()));
    }

    async Task ISubscriptionClient.HandleEvent(EventStoreSubscription eventStoreSubscription, ResolvedEvent resolvedEvent, CancellationToken ct)
    {
        try
        {
            // Empty events return before the tracker or LastEventNumber is touched.
            if (IsEventWithEmptyData(resolvedEvent))
                return;

            var streamEvent = EventConverter.ToStreamEvent(resolvedEvent);
            if (streamEvent is null)
            {
                logger.LogWarning("Couldn't deserialize event with id: {EventId} and type: {EventType}",
                    resolvedEvent.Event.EventId, resolvedEvent.Event.EventType);
                // An event that cannot be deserialized is skipped by marking it handled. Without
                // this, the event would be redelivered on every resubscription.
                await MarkSkipped(eventStoreSubscription, resolvedEvent, ct);
                return;
            }

            var handlers = eventStoreSubscription.GetHandlerTypes(streamEvent.GetType());
            if (handlers.Count == 0)
            {
                // Events with no matching handlers are still marked handled, so the
                // checkpoint moves past them.
                await MarkSkipped(eventStoreSubscription, resolvedEvent, ct);
                return;
            }

            await Dispatch(eventStoreSubscription, resolvedEvent, streamEvent, handlers, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            logger.LogError(e, "Error consuming message: {ExceptionMessage}", e.Message);
            await MoveToDeadLetter(eventStoreSubscription, resolvedEvent, e, ct);
        }
    }

    // Marks an event without handling work as done. Once events have been dispatched, it goes
    // through the tracker so the checkpoint never passes earlier unfinished events.
    private async Task MarkSkipped(EventStoreSubscription subscription, ResolvedEvent resolvedEvent, CancellationToken ct)
    {
        // No concurrency state means nothing has been dispatched yet, so recording the number on
        // the subscription is enough; SaveCheckpoint stores it later.
        if (!_concurrency.TryGetValue(subscription.Key, out var concurrency))
        {
            subscription.LastEventNumber = resolvedEvent.Event.EventNumber;
            return;
        }

        var eventNumber = resolvedEvent.Event.EventNumber.ToUInt64();
        // A redelivered number that is already tracked must not be started twice.
        if (concurrency.Tracker.IsTracked(eventNumber))
            return;

        // Starting and completing at once makes the number contiguous with its neighbours, so the
        // tracker's mark can move over it as soon as earlier events finish.
        concurrency.Tracker.Start(eventNumber);
        concurrency.Tracker.Complete(eventNumber);
        await StoreCheckpoint(subscription, concurrency.Tracker, ct);
    }

    private ConcurrencyState GetConcurrency(EventStoreSubscription subscription) =>
        _concurrency.GetOrAdd(subscription.Key, _ =>
        {
            // One tracker per subscription: every resolved event is handed to Start or
            // Dispatch exactly once, so they stay visible to one another.
            var tracker = new InFlightTracker();
            // The callback uses CancellationToken.None, so a checkpoint store triggered by a
            // finishing queued run is not aborted by a caller's token.
            var dispatcher = new ConcurrentEventDispatcher(tracker, concurrencyLimits,
                loggerFactory.CreateLogger<ConcurrentEventDispatcher>(),
                // Stores the checkpoint at the contiguous-safe mark.
                () => StoreCheckpoint(subscription, tracker, CancellationToken.None));
            return new ConcurrencyState(tracker, dispatcher);
        });

    // Routes one event to an inline run, a queued slot, or barrier serialization. Every
    // delivered event number reaches Start exactly once here (or is a duplicate of one that did).
    private async Task Dispatch(EventStoreSubscription subscription, ResolvedEvent resolvedEvent,
        object streamEvent, IReadOnlyCollection<Type> types, CancellationToken ct)
    {
        // The first dispatched event of a subscription creates its tracker and dispatcher here.
        var concurrency = GetConcurrency(subscription);
        var eventNumber = resolvedEvent.Event.EventNumber.ToUInt64();
        var metadata = new EventMetadata(resolvedEvent.Event);

        // Only the first handler type that implements IConcurrentEventHandler for this event type
        // decides the route and the descriptor, but the queued run still publishes to every
        // handler type.
        if (FindHandler(types, streamEvent.GetType(), typeof(IConcurrentEventHandler<>)) is { } concurrent)
        {
            if (concurrency.Tracker.IsTracked(eventNumber))
                return; // duplicate of an event already handed over

            // Describe is awaited before Start, so the number is only marked in flight once it has
            // a descriptor to queue with.
            var descriptor = await DescribeSafely(concurrent, streamEvent, metadata, eventNumber, ct);
            concurrency.Tracker.Start(eventNumber);

            await concurrency.Dispatcher.Queue(
                eventNumber,
                descriptor,
                innerToken => RunHandlersSafely(subscription, resolvedEvent, streamEvent, types, innerToken),
                ct);
            return;
        }

        // A barrier handler supplies a prefix; the inline run waits on the dispatcher for that
        // prefix before starting.
        if (FindHandler(types, streamEvent.GetType(), typeof(IEventPartitionBarrier<>)) is { } barrier)
        {
            var prefix = InvokeHandler<string>(barrier, nameof(IEventPartitionBarrier<IEvent>.BarrierPrefix),
                streamEvent, metadata);
            await concurrency.Dispatcher.WaitForPrefix(prefix, ct);
        }

        concurrency.Tracker.Start(eventNumber);
        // Complete runs only when the handlers succeeded or the event reached the dead-letter
        // stream. If the dead-letter append failed, the number stays started but incomplete, and
        // the checkpoint cannot move past it.
        if (await RunHandlersSafely(subscription, resolvedEvent, streamEvent, types, ct))
            concurrency.Tracker.Complete(eventNumber);

        // Stored even when the run failed, because earlier queued events may have finished and
        // made a higher mark contiguous.
        await StoreCheckpoint(subscription, concurrency.Tracker, ct);
    }

    private async Task<bool> RunHandlersSafely(EventStoreSubscription subscription, ResolvedEvent resolvedEvent,
        object streamEvent, IReadOnlyCollection<Type> types, CancellationToken ct)
    {
        try
        {
            await RunHandlers(subscription, resolvedEvent, streamEvent, types, ct);
            // True means the event needs no further work. False is returned only when both the
            // handlers and the dead-letter append failed.
            return true;
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            logger.LogError(e, "Error consuming message: {ExceptionMessage}", e.Message);
            return await MoveToDeadLetter(subscription, resolvedEvent, e, ct);
        }
    }

    // Retried in process for transient handler failures. The whole event is retried, which
    // relies on handlers being idempotent.
    private Task RunHandlers(EventStoreSubscription subscription, ResolvedEvent resolvedEvent,
        object streamEvent, IReadOnlyCollection<Type> types, CancellationToken ct)
    {
        // Converted to a signed number only for the log messages below.
        var eventNumber = resolvedEvent.Event.EventNumber.ToInt64();

        // Only exceptions that HandlerFailure.IsRetryable accepts are retried. With two retries an
        // event gets at most three attempts, waiting 2^1 = 2 s and then 2^2 = 4 s between them.
        // Non-retryable failures surface immediately.
        var retryPolicy = Policy
            .Handle<Exception>(HandlerFailure.IsRetryable)
            .WaitAndRetryAsync(
                HandlerRetryCount,
                attempt => TimeSpan.FromSeconds(Math.Pow(2, attempt)),
                onRetry: (ex, delay) => logger.LogWarning(ex,
                    "Event handlers failed for stream '{Stream}' event #{EventNumber}, retrying in {Delay}s: {ExceptionMessage}",
                    subscription.StreamName, eventNumber, delay.TotalSeconds, ex.Message));

        // All handler types run concurrently through Task.WhenAll, and each attempt gets fresh
        // metadata built from the same recorded event.
        return retryPolicy.ExecuteAsync(() => Task.WhenAll(types.Select(type =>
        {
            logger.LogDebug(
                "Event handler '{@EventHandler}' stream '{@Stream}' processing event #{EventNumber}",
                type.GetFriendlyName(), subscription.StreamName, eventNumber);

            return eventBus.Publish(streamEvent, type, new EventMetadata(resolvedEvent.Event), ct);
        })));
    }

    private async Task StoreCheckpoint(EventStoreSubscription subscription, InFlightTracker tracker, CancellationToken ct)
    {
        // Null means the tracker has no contiguous mark to report.
        if (tracker.Checkpoint is not { } eventNumber)
            return; // nothing newly contiguous-safe to advance to

        var position = new StreamPosition(eventNumber);
        try
        {
            await checkpointStore.Store(subscription.Key, position, ct);
            // Updated only after the store succeeds, so after a store failure LastEventNumber
            // keeps the last persisted mark.
            subscription.LastEventNumber = new StreamPosition(eventNumber);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Events above the last stored checkpoint are redelivered after a restart.
            logger.LogError(e, "Failed to store checkpoint {Checkpoint} for stream '{StreamName}'; events above it are redelivered on the next subscription",
                eventNumber, subscription.StreamName);
        }
    }

    private static (Type Handler, Type Interface)? FindHandler(IReadOnlyCollection<Type> types,
        Type eventType, Type openInterface)
    {
        foreach (var type in types)
        {
            // A handler's generic argument only has to be assignable from the event type, so a
            // handler declared for a base type or interface also matches derived events. The
            // closed interface is returned so its methods can be found by reflection.
            var closed = type.GetInterfaces().FirstOrDefault(candidate => candidate.IsGenericType
                && candidate.GetGenericTypeDefinition() == openInterface
                && candidate.GetGenericArguments()[0].IsAssignableFrom(eventType));
            if (closed is not null)
                return (type, closed);
        }

        return null;
    }

    private async Task<DispatchDescriptor> DescribeSafely((Type Handler, Type Interface) handler,
        object streamEvent, EventMetadata metadata, ulong eventNumber, CancellationToken ct)
    {
        try
        {
            // Metadata is set on the scope before the handler is resolved, so a handler built in
            // this scope can read it; the scope is disposed once Describe completes.
            using var scope = serviceScopeFactory.CreateScope();
            scope.ServiceProvider.GetRequiredService<EventMetadataProvider>().Set(metadata);
            var instance = scope.ServiceProvider.GetRequiredService(handler.Handler);

            // Describe is looked up by name on the closed interface and invoked with the event and
            // the token; its returned Task is then awaited.
            return await (Task<DispatchDescriptor>)handler.Interface
                .GetMethod(nameof(IConcurrentEventHandler<IEvent>.Describe))!
                .Invoke(instance, [streamEvent, ct])!;
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            logger.LogWarning(e, "Could not classify event #{EventNumber}, dispatching it as heavy: {ExceptionMessage}",
                eventNumber, e.Message);

            // Heavy is the safe default: it serializes through the dispatcher.
            return new DispatchDescriptor(
                InvokeHandler<string>(handler, nameof(IConcurrentEventHandler<IEvent>.PartitionKey), streamEvent, metadata),
                DispatchCost.Heavy);
        }
    }

    private T InvokeHandler<T>((Type Handler, Type Interface) handler, string methodName,
        object streamEvent, EventMetadata metadata)
    {
        // Each call resolves a new handler instance in its own scope. The scope is disposed when
        // the method returns, so only the returned value outlives it.
        using var scope = serviceScopeFactory.CreateScope();
        scope.ServiceProvider.GetRequiredService<EventMetadataProvider>().Set(metadata);
        var instance = scope.ServiceProvider.GetRequiredService(handler.Handler);

        // Synchronous reflection call: the named interface method must take just the event and
        // return a T.
        return (T)handler.Interface.GetMethod(methodName)!.Invoke(instance, [streamEvent])!;
    }

    // Subscription teardown: stop admitting and let admitted handler runs and their
    // checkpoint stores settle.
    async Task ISubscriptionClient.DrainConcurrentDispatches(EventStoreSubscription subscription)
    {
        // No state means nothing was ever dispatched for this subscription, so there is nothing to
        // drain.
        if (!_concurrency.TryGetValue(subscription.Key, out var concurrency))
            return;

        // Admission stops before draining, so no new work can join the set being waited on.
        concurrency.Dispatcher.StopAdmitting();
        await concurrency.Dispatcher.DrainAsync();
    }

    // Returns true when the failed event was persisted to the dead-letter stream.
    private async Task<bool> MoveToDeadLetter(EventStoreSubscription subscription, ResolvedEvent resolvedEvent,
        Exception error, CancellationToken ct)
    {
        string payload;
        try
        {
            // Context about the failure goes into the dead-letter event's metadata as JSON.
            // ExceptionMessage holds error.ToString(), which includes the stack trace and inner
            // exceptions.
            payload = JsonConvert.SerializeObject(new
            {
                subscription.StreamName,
                SubscriptionKey = subscription.Key,
                EventId = resolvedEvent.Event.EventId.ToString(),
                resolvedEvent.Event.EventType,
                EventNumber = resolvedEvent.Event.EventNumber.ToUInt64(),
                ExceptionType = error.GetType().FullName,
                ExceptionMessage = error.ToString()
            });

            // The original payload bytes are kept as the dead-letter event's data. A new id is
            // generated on each call, so a repeated dead-lettering of the same event appends
            // another copy.
            var deadLetterEvent = new EventData(
                Uuid.NewUuid(),
                type: DeadLetterEventType,
                data: resolvedEvent.Event.Data,
                metadata: System.Text.Encoding.UTF8.GetBytes(payload),
                contentType: "application/json");

            var deadLetterStream = eventStreamNameResolver.Get(DeadLetterStream);

            await EventStoreAppend.Run(
                eventStoreClientFactory, subscription.Partition,
                (client, token) => client.AppendToStreamAsync(
                    deadLetterStream,
                    StreamState.Any,
                    new[] { deadLetterEvent },
                    cancellationToken: token),
                _operationTimeout,
                $"append:{deadLetterStream}", ct);

            logger.LogWarning("Moved event {EventId} (#{EventNumber}) from stream '{Stream}' to dead-letter stream '{DeadLetter}'",
                resolvedEvent.Event.EventId, resolvedEvent.Event.EventNumber.ToUInt64(), subscription.StreamName,
                deadLetterStream);

            return true;
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The event is not marked complete, so the checkpoint is not advanced past it.
            logger.LogError(e, "Failed to move event {EventId} to the dead-letter stream; checkpoint left unadvanced for retry",
                resolvedEvent.Event.EventId);
            // False leaves the event incomplete in the tracker, so the checkpoint stays below it.
            return false;
        }
    }

    async Task<(EventStoreClient.StreamSubscriptionResult Subscription, ulong? LastEventNumber)> ISubscriptionClient.SubscribeToStream(EventStoreSubscription subscription, CancellationToken setupToken, CancellationToken lifetimeToken)
    {
        // setupToken bounds the checkpoint load and the semaphore wait;
        // lifetimeToken keeps the subscription running afterwards.
        var (position, lastProcessed) = await GetCheckpoint(subscription, setupToken);
        // The checkpoint is loaded before the semaphore is taken, so only opening the subscription
        // itself is serialized across streams.
        await _mySemaphoreSlim.WaitAsync(setupToken);
        try
        {
            // The start point comes from the merged checkpoint, not from the position value
            // returned alongside it.
            var streamSubscription = eventStoreClientFactory.Get(subscription.Partition).SubscribeToStream(subscription.StreamName,
                ResolveSubscriptionStart(lastProcessed),
                subscription.Options.ResolveLinkTos,
                subscription.Options.Credentials,
                lifetimeToken);

            // The returned number is the merged checkpoint, or null when nothing has been
            // processed.
            return (streamSubscription, lastProcessed);
        }
        finally
        {
            _mySemaphoreSlim.Release();
        }
    }

    // Subscription resume point: strictly after the checkpoint; a missing
    // checkpoint subscribes from the start of the stream.
    internal static FromStream ResolveSubscriptionStart(ulong? checkpoint) =>
        checkpoint is { } eventNumber
            ? FromStream.After(new StreamPosition(eventNumber))
            : FromStream.Start;

    /// <summary>
    /// Called without a token, so these stores cannot be cancelled from here. If the tracker has no
    /// mark yet, nothing is stored.
    /// </summary>
    Task ISubscriptionClient.SaveCheckpoint(EventStoreSubscription subscription) =>
        // On the concurrent path the checkpoint store is fed the tracker mark;
        // otherwise LastEventNumber is stored.
        _concurrency.TryGetValue(subscription.Key, out var concurrency)
            ? concurrency.Tracker.Checkpoint is { } checkpoint
                ? checkpointStore.Store(subscription.Key, new StreamPosition(checkpoint))
                : Task.CompletedTask
            : checkpointStore.Store(subscription.Key, subscription.LastEventNumber);

    /// <summary>
    /// Reads at most one event from the start of the stream, bounded by the operation timeout. The
    /// ReadState result is awaited but not inspected, so only errors thrown by the read or the
    /// deadline fail this call.
    /// </summary>
    public Task TryConnection(EventStoreSubscription subscription, CancellationToken ct) =>
        EventStoreDeadline.Run(async token =>
        {
            await eventStoreClientFactory.Get(subscription.Partition).ReadStreamAsync(Direction.Forwards, subscription.StreamName,
                revision: StreamPosition.Start,
                maxCount: 1,
                resolveLinkTos: false,
                userCredentials: subscription.Options.Credentials,
                cancellationToken: token).ReadState;
        },
        _operationTimeout,
        $"read:{subscription.StreamName}",
        ct);

    private async Task<(StreamPosition StreamPosition, ulong? LastProcessed)> GetCheckpoint(EventStoreSubscription subscription, CancellationToken ct)
    {
        var checkpoint = await checkpointStore.Load(subscription.Key, subscription.StreamName, ct);

        // The subscription's own LastEventNumber wins when it is further along than the stored checkpoint.
        checkpoint = Nullable.Compare(subscription.LastEventNumber, checkpoint) > 0 ? subscription.LastEventNumber : checkpoint;
        var streamPosition = checkpoint.HasValue ? new StreamPosition(checkpoint.Value) : StreamPosition.Start;

        return (streamPosition, checkpoint);
    }

    private bool IsEventWithEmptyData(ResolvedEvent resolvedEvent)
    {
        // Only the data length is checked; metadata and event type are not considered.
        if (resolvedEvent.Event.Data.Length != 0)
            return false;

        logger.LogInformation("Event without data received");
        return true;
    }

    /// <summary>
    /// Resolution goes through the same resolver that maps subscription keys and the dead-letter
    /// stream name.
    /// </summary>
    private string GetStreamName(string streamName) => eventStreamNameResolver.Get(streamName);

    /// <summary>
    /// Per-subscription admission machinery plus the contiguous-safe checkpoint tracker.
    /// </summary>
    private sealed record ConcurrencyState(
        InFlightTracker Tracker,
        ConcurrentEventDispatcher Dispatcher);
}
