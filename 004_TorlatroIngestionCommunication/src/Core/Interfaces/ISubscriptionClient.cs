namespace Torlatro.Ingestion.Communication.Core.Interfaces;

using System.Threading;
using System.Threading.Tasks;

public interface ISubscriptionClient
{
    /// <summary>
    /// Dispatches one resolved event to the handlers of the subscription.
    /// </summary>
    Task HandleEvent(
        EventStoreSubscription eventStoreSubscription, EventStore.Client.ResolvedEvent resolvedEvent,
        CancellationToken ct);

    /// <summary>
    ///     Opens one stream-backed EventStore subscription and returns the subscription result
    ///     together with the start position taken from a stored checkpoint, or <c>null</c> when
    ///     there is none.
    /// </summary>
    Task<(EventStore.Client.EventStoreClient.StreamSubscriptionResult Subscription, ulong? LastEventNumber)> SubscribeToStream(
        EventStoreSubscription subscription, CancellationToken setupToken, CancellationToken lifetimeToken);

    /// <summary>
    ///     Awaits the in-flight concurrent dispatches of the subscription.
    /// </summary>
    Task DrainConcurrentDispatches(EventStoreSubscription subscription);

    /// <summary>
    ///     Commits the subscription cursor.
    /// </summary>
    Task SaveCheckpoint(EventStoreSubscription subscription);

    /// <summary>
    /// Probes connectivity for the subscription before it is used or reopened. Cancellation comes
    /// from the caller.
    /// </summary>
    Task TryConnection(EventStoreSubscription subscription, CancellationToken ct);
}
