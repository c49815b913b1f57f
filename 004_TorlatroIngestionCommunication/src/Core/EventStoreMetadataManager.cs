/*
 * Applies metadata to a stream only when it differs from what the stream already has. The caller
 * fills a StreamMetadataBuilder through a callback, and its values become a StreamMetadata. The
 * stream name goes through the name resolver, then the current metadata is read under
 * EventStoreDeadline.Run. A write through EventStoreAppend.Run follows only if the two differ.
 * Both calls share the configured timeout and the caller's token.
 */
using System.Text.Json;
using Torlatro.Ingestion.Communication.Configuration;
using Torlatro.Ingestion.Communication.Core.Interfaces;
using EventStore.Client;
using Microsoft.Extensions.Options;

namespace Torlatro.Ingestion.Communication.Core;

public sealed class EventStoreMetadataManager : IEventStoreMetadataManager
{
    private readonly IEventStoreClientFactory _eventStoreClientFactory;
    private readonly IEventStreamNameResolver _streamNameResolver;
    private readonly TimeSpan _operationTimeout;

    public EventStoreMetadataManager(
        IEventStoreClientFactory eventStoreClientFactory,
        IEventStreamNameResolver streamNameResolver,
        IOptions<EventStoreDbConfig> config)
    {
        _eventStoreClientFactory = eventStoreClientFactory;
        _streamNameResolver = streamNameResolver;
        // Every get and set gets its own deadline of this length, so a setting of 30 bounds each
        // call to 30 seconds, not the whole SetMetadata.
        _operationTimeout = TimeSpan.FromSeconds(config.Value.OperationTimeoutSeconds);
    }

    public async Task SetMetadata(string streamName, Action<StreamMetadataBuilder> configureAction, CancellationToken ct = default)
    {
        var streamMetadataBuilder = new StreamMetadataBuilder();
        configureAction(streamMetadataBuilder);

        var newMetadata = new StreamMetadata(
            maxCount: streamMetadataBuilder.MaxCount,
            maxAge: streamMetadataBuilder.MaxAge,
            truncateBefore: streamMetadataBuilder.TruncateBefore,
            cacheControl: streamMetadataBuilder.CacheControl,
            acl: streamMetadataBuilder.Acl,
            customMetadata: streamMetadataBuilder.CustomMetadata);

        // The name is reassigned after the builder runs, so both the read and the write below use
        // the resolved name, never the raw one passed in.
        streamName = _streamNameResolver.Get(streamName);

        var metadata = await EventStoreDeadline.Run(
            token => _eventStoreClientFactory.Get(0)
                .GetStreamMetadataAsync(streamName, cancellationToken: token),
            _operationTimeout, "metadata-get", ct);

        // The whole StreamMetadata is compared, so a call that repeats the current settings issues
        // no write.
        if (newMetadata.Equals(metadata.Metadata))
        {
            return;
        }

        // StreamState.Any means the write does not check the stream's current revision.
        await EventStoreAppend.Run(
            _eventStoreClientFactory,
            0,
            (client, token) => client.SetStreamMetadataAsync(
                streamName,
                StreamState.Any,
                newMetadata,
                cancellationToken: token),
            _operationTimeout,
            "metadata-set",
            ct);
    }

    /// <summary>
    /// Any property left unset stays null and goes into StreamMetadata as null.
    /// </summary>
    public sealed class StreamMetadataBuilder
    {
        public TimeSpan? MaxAge { get; set; }
        public int? MaxCount { get; set; }
        public StreamPosition? TruncateBefore { get; set; }
        public TimeSpan? CacheControl { get; set; }
        public StreamAcl? Acl { get; set; }
        public JsonDocument? CustomMetadata { get; set; }
    }
}
