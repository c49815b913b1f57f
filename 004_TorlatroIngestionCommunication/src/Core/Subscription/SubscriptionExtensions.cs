/*
 * Turns configured builders into live subscriptions. It flattens every builder's streams in order
 * and subscribes each one in turn through the manager.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torlatro.Ingestion.Communication.Core.Interfaces;

namespace Torlatro.Ingestion.Communication.Core.Subscription;

public static class SubscriptionExtensions
{
    public static async Task Subscribe(
        this IEventSubscriptionManager manager,
        IEnumerable<SubscriptionBuilder> builders,
        CancellationToken cancellationToken
    )
    {
        var streams = builders.SelectMany(x => x.Options.Streams);

        await Subscribe(manager, streams, cancellationToken);
    }

    private static async Task Subscribe(
        IEventSubscriptionManager manager,
        IEnumerable<StreamSubscriptionBuilder> streams,
        CancellationToken cancellationToken
    )
    {
        // Each subscription is awaited in sequence, so an exception from one stops the ones after
        // it.
        foreach (var substream in streams)
        {
            // Every stream gets empty options, so global config applies throughout. The builder's
            // key becomes the subscription key.
            await manager.SubscribeToStream(
                substream.Stream,
                substream.SubscriptionKey,
                new EventStoreSubscriptionOptions(),
                new EventHandlersCollection(substream.Handlers),
                cancellationToken
            );
        }
    }
}
