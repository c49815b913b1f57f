namespace Torlatro.Ingestion.Communication.Core.Interfaces;

using EventStore.Client;

/// <summary>
///     Creates the EventStore client used by publishers, readers, checkpoint stores and metadata
///     managers in a process.
/// </summary>
public interface IEventStoreClientFactory
{
    /// <summary>
    ///     Returns a live client for an indexed logical peer. Callers that do not distinguish multiple
    ///     peers omit the index and get peer 0.
    /// </summary>
    EventStoreClient Get(int clientNumber = 0);

    /// <summary>
    ///     Reports that an append on the given client timed out; a run of these on one client
    ///     leads to that client being reset.
    /// </summary>
    void ReportAppendTimeout(EventStoreClient client);

    /// <summary>
    ///     Reports a completed append, ending the consecutive-timeout run for the client.
    /// </summary>
    void ReportAppendSucceeded(EventStoreClient client);
}
