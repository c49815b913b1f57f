// Replacement for the EventStore.Client package: a client of the in-process store named by its settings' address.
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace EventStore.Client;

public sealed class EventStoreClient : IDisposable
{
    private readonly InProcessStore _store;
    private volatile bool _disposed;

    public EventStoreClient(EventStoreClientSettings settings)
    {
        _store = InProcessStore.For(settings.Address);
    }

    public Task<IWriteResult> AppendToStreamAsync(string streamName, StreamState expectedState,
        IEnumerable<EventData> eventData, CancellationToken cancellationToken = default)
    {
        CheckUsable(cancellationToken);
        return Task.FromResult(_store.Append(streamName, expectedState, eventData));
    }

    public ReadStreamResult ReadStreamAsync(Direction direction, string streamName, StreamPosition revision,
        long maxCount = long.MaxValue, bool resolveLinkTos = false, TimeSpan? deadline = null,
        UserCredentials? userCredentials = null, CancellationToken cancellationToken = default)
    {
        CheckUsable(cancellationToken);
        var (state, events) = _store.Read(direction, streamName, revision, maxCount);
        return new ReadStreamResult(state, events, cancellationToken);
    }

    public Task<StreamMetadataResult> GetStreamMetadataAsync(string streamName,
        CancellationToken cancellationToken = default)
    {
        CheckUsable(cancellationToken);
        return Task.FromResult(new StreamMetadataResult(_store.GetMetadata(streamName)));
    }

    public Task<IWriteResult> SetStreamMetadataAsync(string streamName, StreamState expectedState,
        StreamMetadata metadata, CancellationToken cancellationToken = default)
    {
        CheckUsable(cancellationToken);
        return Task.FromResult(_store.SetMetadata(streamName, expectedState, metadata));
    }

    public StreamSubscriptionResult SubscribeToStream(string streamName, FromStream start, bool resolveLinkTos = false,
        UserCredentials? userCredentials = null, CancellationToken cancellationToken = default)
    {
        CheckUsable(cancellationToken);
        return new StreamSubscriptionResult(_store, streamName, _store.Subscribe(streamName, start), cancellationToken);
    }

    public void Dispose() => _disposed = true;

    private void CheckUsable(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        cancellationToken.ThrowIfCancellationRequested();
    }

    public sealed class ReadStreamResult : IAsyncEnumerable<ResolvedEvent>
    {
        private readonly List<ResolvedEvent> _events;
        private readonly CancellationToken _cancellationToken;

        internal ReadStreamResult(ReadState state, List<ResolvedEvent> events, CancellationToken cancellationToken)
        {
            ReadState = Task.FromResult(state);
            _events = events;
            _cancellationToken = cancellationToken;
        }

        public Task<ReadState> ReadState { get; }

        public async IAsyncEnumerator<ResolvedEvent> GetAsyncEnumerator(CancellationToken cancellationToken = default)
        {
            foreach (var resolvedEvent in _events)
            {
                cancellationToken.ThrowIfCancellationRequested();
                _cancellationToken.ThrowIfCancellationRequested();
                yield return resolvedEvent;
            }
        }
    }

    public sealed class StreamSubscriptionResult : IAsyncDisposable
    {
        private readonly InProcessStore _store;
        private readonly string _streamName;
        private readonly Channel<StreamMessage> _channel;
        private readonly CancellationToken _cancellationToken;
        private readonly CancellationTokenRegistration _registration;

        internal StreamSubscriptionResult(InProcessStore store, string streamName, Channel<StreamMessage> channel,
            CancellationToken cancellationToken)
        {
            _store = store;
            _streamName = streamName;
            _channel = channel;
            _cancellationToken = cancellationToken;
            _registration = cancellationToken.Register(() => _store.Unsubscribe(_streamName, _channel));
        }

        public IAsyncEnumerable<StreamMessage> Messages => ReadMessages();

        private async IAsyncEnumerable<StreamMessage> ReadMessages(
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cancellationToken);
            await foreach (var message in _channel.Reader.ReadAllAsync(linked.Token))
                yield return message;
        }

        public async ValueTask DisposeAsync()
        {
            await _registration.DisposeAsync();
            _store.Unsubscribe(_streamName, _channel);
        }
    }
}
