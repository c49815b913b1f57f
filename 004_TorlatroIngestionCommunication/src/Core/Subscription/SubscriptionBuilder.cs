/*
 * Root of the fluent setup: each ForStream call creates a stream builder and appends it to
 * Options.Streams.
 */
namespace Torlatro.Ingestion.Communication.Core.Subscription;

public class SubscriptionBuilder
{
    public StreamSubscriptionBuilder ForStream(string stream)
    {
        var builder = new StreamSubscriptionBuilder(stream);

        Options.Streams.Add(builder);

        return builder;
    }

    internal SubscriptionBuilderOptions Options { get; } = new();
}
