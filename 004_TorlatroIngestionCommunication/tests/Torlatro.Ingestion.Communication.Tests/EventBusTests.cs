/*
 * Runs the event bus end to end with BusTestEvent: publishing to the "orders" stream, subscribing
 * RecordingHandler through SubscriptionBuilder, resuming from checkpoints, dead-lettering, keeping
 * events in events.json when an append fails, and reading a stream backwards. Each test instance
 * has its own connection-string host and temp working folder. Build wires both into a fresh
 * service provider through AddEventStoreDb, so two providers built in one test share the same
 * store and checkpoints. Inbox is the state shared by a test and the handler: the handler records
 * texts, counts attempts and releases a semaphore, and Next waits on that semaphore. On the
 * client, the streams appear under an "ingestion_cloud." prefix.
 */
using System.Collections.Concurrent;
using System.Text;
using EventStore.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Torlatro.Ingestion.Communication.Configuration;
using Torlatro.Ingestion.Communication.Core;
using Torlatro.Ingestion.Communication.Core.Interfaces;
using Torlatro.Ingestion.Communication.Core.Subscription;

namespace Torlatro.Ingestion.Communication.Tests;

[EventType("bus_test_event", true)]
public sealed record BusTestEvent(string Text) : IEvent;

public sealed class Inbox
{
    public ConcurrentQueue<string> Received { get; } = new();
    /// <summary>
    /// This is a public field, not a property, so Interlocked can take it by ref.
    /// </summary>
    public int Attempts;
    public Exception? Failure { get; set; }
    /// <summary>
    /// The semaphore is released once per handled event, and each Next call consumes one release.
    /// </summary>
    public SemaphoreSlim Arrived { get; } = new(0);

    public async Task<string> Next()
    {
        // Waits at most 30 seconds, then returns the newest received text. If two events arrived
        // before the call, it returns the later one.
        Assert.True(await Arrived.WaitAsync(TimeSpan.FromSeconds(30)));
        return Received.Last();
    }
}

public sealed class RecordingHandler(Inbox inbox) : IEventHandler<BusTestEvent>
{
    public Task Handle(BusTestEvent ev, CancellationToken ct = default)
    {
        // Counted before the failure check, so attempts that throw are counted too.
        Interlocked.Increment(ref inbox.Attempts);
        if (inbox.Failure is not null)
            throw inbox.Failure;
        inbox.Received.Enqueue(ev.Text);
        inbox.Arrived.Release();
        return Task.CompletedTask;
    }
}

public sealed class EventBusTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets a unique host name here
    /// and its own working folder.
    /// </summary>
    private readonly string _connectionString = $"esdb://bus-{Guid.NewGuid():N}:2113?tls=false";
    private readonly string _workingFolder = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Recursive delete, so Events/events.json and any kept-aside files go with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_workingFolder, true);

    private ServiceProvider Build(Inbox inbox)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["EventStore:ConnectionString"] = _connectionString,
            ["WorkingFolder"] = _workingFolder
        }).Build();

        var services = new ServiceCollection().AddLogging();
        // The Inbox singleton is the same instance the test holds. The handler is scoped and
        // receives that instance through its constructor.
        services.AddSingleton(inbox);
        services.AddScoped<RecordingHandler>();
        services.AddEventStoreDb(configuration);
        return services.BuildServiceProvider();
    }

    private static async Task<IEventSubscriptionManager> Subscribe(IServiceProvider provider)
    {
        var builder = new SubscriptionBuilder();
        // The resume test subscribes twice with this same key, which is what lets the second
        // subscription continue after the first's position.
        builder.ForStream("orders").EventHandler<BusTestEvent, RecordingHandler>().Key("orders-reader");
        var manager = provider.GetRequiredService<IEventSubscriptionManager>();
        await manager.Subscribe([builder], CancellationToken.None);
        return manager;
    }

    [Fact]
    public async Task PublishedEventsReachSubscribedHandlerStoredThenLive()
    {
        var inbox = new Inbox();
        await using var provider = Build(inbox);
        var publisher = provider.GetRequiredService<IEventPublisher>();
        // Published before subscribing, so it must be delivered from the stored events before the
        // live one.
        await publisher.Publish("orders", new BusTestEvent("stored"));
        var manager = await Subscribe(provider);

        Assert.Equal("stored", await inbox.Next());
        await publisher.Publish("orders", new BusTestEvent("live"));
        Assert.Equal("live", await inbox.Next());
        await manager.Stop();
    }

    [Fact]
    public async Task SubscriptionResumesAfterItsCheckpoint()
    {
        var before = new Inbox();
        await using (var provider = Build(before))
        {
            var manager = await Subscribe(provider);
            await provider.GetRequiredService<IEventPublisher>().Publish("orders", new BusTestEvent("handled"));
            await before.Next();
            await manager.Stop();
            // Published after Stop, so the first subscription never handles it.
            await provider.GetRequiredService<IEventPublisher>().Publish("orders", new BusTestEvent("missed"));
        }

        var after = new Inbox();
        await using (var provider = Build(after))
        {
            var manager = await Subscribe(provider);
            // Only "missed" arrives: the second subscription starts after the stored checkpoint,
            // so "handled" is not delivered again.
            Assert.Equal("missed", await after.Next());
            await manager.Stop();
        }

        Assert.Equal(["missed"], after.Received);
    }

    [Fact]
    public async Task EventWhoseHandlerKeepsFailingGoesToDeadLetterAfterRetries()
    {
        var inbox = new Inbox { Failure = new InvalidOperationException("handler down") };
        await using var provider = Build(inbox);
        var manager = await Subscribe(provider);
        await provider.GetRequiredService<IEventPublisher>().Publish("orders", new BusTestEvent("poison"));

        var client = provider.GetRequiredService<IEventStoreClientFactory>().Get();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        List<ResolvedEvent> deadLetters;
        do
        {
            // Polls the dead-letter stream every 200 ms for up to 30 seconds. The loop ends on the
            // first read that finds any event.
            await Task.Delay(200);
            deadLetters = await client.ReadStreamAsync(Direction.Forwards, "ingestion_cloud.dead_letter", StreamPosition.Start).ToListAsync();
        } while (deadLetters.Count == 0 && DateTime.UtcNow < deadline);
        await manager.Stop();

        var deadLetter = Assert.Single(deadLetters).Event;
        // The handler throws every time, so the event is tried exactly three times before it is
        // dead-lettered.
        Assert.Equal(3, inbox.Attempts);
        Assert.Equal("dead-letter", deadLetter.EventType);
        Assert.Contains("poison", Encoding.UTF8.GetString(deadLetter.Data.Span));
        // The metadata records the original stream name, including its ingestion_cloud. prefix.
        Assert.Equal("ingestion_cloud.orders", JObject.Parse(Encoding.UTF8.GetString(deadLetter.Metadata.Span))["StreamName"]!.ToString());
    }

    [Fact]
    public async Task FailedAppendIsKeptInThePersistedEventsFile()
    {
        // A damaged events file from an earlier run is kept aside, not overwritten by the next save.
        var damaged = """[{"EventId":1,"StreamName":"ingestion_cloud.orders","EventType":"bus_test_event","JsonData":"[\"earlier\"]"}""";
        // The JSON array above has no closing bracket, so the file cannot be parsed as it stands.
        Directory.CreateDirectory(Path.Combine(_workingFolder, "Events"));
        await File.WriteAllTextAsync(Path.Combine(_workingFolder, "Events", "events.json"), damaged);
        await using var provider = Build(new Inbox());
        // Disposing the resolved client makes the following publish fail, so the event is written
        // to events.json instead.
        provider.GetRequiredService<IEventStoreClientFactory>().Get().Dispose();

        await provider.GetRequiredService<IEventPublisher>().Publish("orders", new BusTestEvent("offline"));

        // The damaged file is renamed to events.json.*.bad with its content unchanged, and a new
        // events.json holds only the new event.
        var keptAside = Assert.Single(Directory.GetFiles(Path.Combine(_workingFolder, "Events"), "events.json.*.bad"));
        Assert.Equal(damaged, await File.ReadAllTextAsync(keptAside));
        var persisted = JArray.Parse(await File.ReadAllTextAsync(Path.Combine(_workingFolder, "Events", "events.json")));
        var stored = Assert.Single(persisted);
        Assert.Equal("ingestion_cloud.orders", stored["StreamName"]!.ToString());
        Assert.Equal("bus_test_event", stored["EventType"]!.ToString());
        Assert.Contains("offline", stored["JsonData"]!.ToString());
    }

    [Fact]
    public async Task CheckpointStoreKeepsOnlyTheLatestPosition()
    {
        await using var provider = Build(new Inbox());
        var store = provider.GetRequiredService<ISubscriptionCheckpointStore>();
        var client = provider.GetRequiredService<IEventStoreClientFactory>().Get();

        // Load returns null for a key that has no stored position.
        Assert.Null(await store.Load("reader", "orders"));
        await store.Store("reader", 5);
        // Two stores under the same key: Load returns the later value, and the checkpoint stream
        // holds one event, not two.
        await store.Store("reader", 7);

        Assert.Equal(7ul, await store.Load("reader", "orders"));
        var checkpoint = Assert.Single(await client.ReadStreamAsync(Direction.Forwards, "ingestion_cloud.reader.checkpoint", StreamPosition.Start).ToListAsync());
        // Written under the primary name, not the alias the old name is read by.
        Assert.Equal("subscription_metadata_event", checkpoint.Event.EventType);
    }

    [Fact]
    public async Task RepositoryReadsBackwardsNewestFirst()
    {
        await using var provider = Build(new Inbox());
        await provider.GetRequiredService<IEventPublisher>().Publish("history",
            [new BusTestEvent("a"), new BusTestEvent("b"), new BusTestEvent("c")]);
        // The repository is built directly on the provider's client rather than resolved from DI.
        var repository = new EventStoreRepository(provider.GetRequiredService<IEventStoreClientFactory>().Get());

        // Reading backwards with MaxCount 2 over a, b, c yields the two newest events, c then b.
        var events = await repository.ReadAllEvents<BusTestEvent>("ingestion_cloud.history",
            new ReadEventsOptions { Backwards = true, MaxCount = 2 });

        Assert.Equal(["c", "b"], events.Select(e => e.Text));
    }
}
