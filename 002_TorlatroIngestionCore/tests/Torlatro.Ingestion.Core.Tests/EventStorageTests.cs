using System.Text;
using EventStore.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Torlatro.Ingestion.Communication.Configuration;
using Torlatro.Ingestion.Communication.Core.Interfaces;
using Torlatro.Ingestion.Communication.Core.Publisher.Storage;
using Torlatro.Ingestion.Core.Services.EventStorage;
using Torlatro.Ingestion.Core.Services.Hosted;

namespace Torlatro.Ingestion.Core.Tests;

public class EventStorageTests
{
    [Fact]
    public async Task PersistedEventsWorker_AppendsStoredEventsToTheirStream_AndDeletesThem()
    {
        var folder = Directory.CreateTempSubdirectory("core-events-").FullName;
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["EventStore:ConnectionString"] = "esdb://127.0.0.1:2113?tls=false",
            ["WorkingFolder"] = folder
        }).Build();
        var provider = new ServiceCollection()
            .AddLogging()
            .AddEventStoreDb(configuration)
            .AddPersistedEventsWorker()
            .BuildServiceProvider();
        var storage = provider.GetRequiredService<IEventStorageService>();
        // A fresh GUID gives the stream no earlier events, so reading it from the start sees only
        // this test's appends.
        var stream = $"ingestion_cloud.worker#core-test-{Guid.NewGuid():N}";
        await storage.Save(stream, "tenant_deleted", JsonConvert.SerializeObject(new[] { new { Reason = "first" }, new { Reason = "second" } }));

        var worker = provider.GetServices<IHostedService>().OfType<PersistedEventsBackgroundService>().Single();
        await worker.StartAsync(CancellationToken.None);
        // Polls up to 50 times at 100 ms, about five seconds in all. The worker publishes once
        // right at start, so this ends long before its 30-second tick.
        for (var i = 0; i < 50 && (await storage.Load()).Count > 0; i++)
        {
            await Task.Delay(100);
        }
        await worker.StopAsync(CancellationToken.None);

        Assert.Empty(await storage.Load());
        var appended = await provider.GetRequiredService<IEventStoreClientFactory>().Get()
            .ReadStreamAsync(Direction.Forwards, stream, StreamPosition.Start, 10, false, null, null, CancellationToken.None)
            .ToListAsync();
        Assert.All(appended, x => Assert.Equal("tenant_deleted", x.Event.EventType));
        // The two-element JSON array must arrive as two events in order, each holding one
        // serialized element.
        Assert.Equal(["""{"Reason":"first"}""", """{"Reason":"second"}"""],
            appended.Select(x => Encoding.UTF8.GetString(x.Event.Data.Span)));
        // The storage writes its file once more when the container disposes it.
        await provider.DisposeAsync();
        Directory.Delete(folder, true);
    }
}
