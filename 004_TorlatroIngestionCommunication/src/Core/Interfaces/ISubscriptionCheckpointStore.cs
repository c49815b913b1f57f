using System.Threading;
using System.Threading.Tasks;

namespace Torlatro.Ingestion.Communication.Core.Interfaces;

/// <summary>
///     Durable position marker per subscription key, letting a subscription resume from the last
///     successfully handled position.
/// </summary>
public interface ISubscriptionCheckpointStore
{
    /// <summary>
    ///     Reads the latest checkpoint for the subscription key, or <c>null</c> when none is available.
    /// </summary>
    Task<ulong?> Load(string subscriptionKey, string streamName, CancellationToken ct = default);

    /// <summary>
    ///     Records a checkpoint for the subscription key.
    /// </summary>
    Task Store(string subscriptionKey, ulong? eventNumber, CancellationToken ct = default);
}
