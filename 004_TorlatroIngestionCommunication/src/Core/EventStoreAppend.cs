using Torlatro.Ingestion.Communication.Core.Interfaces;
using EventStore.Client;

namespace Torlatro.Ingestion.Communication.Core;

/// <summary>
///     Runs an EventStore append under a deadline and reports its outcome to the client factory,
///     so a wedged append cannot block its caller forever and repeated timeouts replace the client.
/// </summary>
public static class EventStoreAppend
{
    public static async Task<IWriteResult> Run(
        IEventStoreClientFactory factory,
        int clientNumber,
        Func<EventStoreClient, CancellationToken, Task<IWriteResult>> append,
        TimeSpan timeout,
        string operation,
        CancellationToken ct)
    {
        // The client is fetched once and that same instance is reported on, even if the factory
        // replaces it during the append.
        var client = factory.Get(clientNumber);
        IWriteResult result;
        try
        {
            result = await EventStoreDeadline.Run(
                token => append(client, token),
                timeout,
                operation,
                ct);
        }
        catch (TimeoutException)
        {
            // Only a deadline timeout counts toward a reset. Other failures and cancellations
            // neither add to the streak nor clear it.
            factory.ReportAppendTimeout(client);
            throw;
        }

        // Reached only on success, which ends the client's timeout streak.
        factory.ReportAppendSucceeded(client);
        return result;
    }
}
