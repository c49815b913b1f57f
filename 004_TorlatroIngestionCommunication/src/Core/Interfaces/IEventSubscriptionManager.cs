/*
 * Subscribes an EventHandlersCollection to a stream under a subscription key and options; Stop
 * takes no token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Torlatro.Ingestion.Communication.Core.Interfaces;

public interface IEventSubscriptionManager
{
    Task SubscribeToStream(string streamName, string subscriptionKey,
        EventStoreSubscriptionOptions subscriptionOptions, EventHandlersCollection collection,
        CancellationToken cancellationToken);

    Task Stop();
}
