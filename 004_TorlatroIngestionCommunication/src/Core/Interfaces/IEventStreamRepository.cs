/*
 * Offers two typed reads from a named stream: ReadEvents takes a nullable start position and
 * ReadAllEvents takes none, while both accept optional ReadEventsOptions and a cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Torlatro.Ingestion.Communication.Core.Interfaces;

/// <summary>
///     Reads typed events from an EventStore stream.
/// </summary>
public interface IEventStreamRepository
{
    Task<IReadOnlyCollection<T>> ReadEvents<T>(string streamName, long? fromPosition,
        ReadEventsOptions? options = null, CancellationToken cancellationToken = default);

    Task<IReadOnlyCollection<T>> ReadAllEvents<T>(string streamName,
        ReadEventsOptions? options = null, CancellationToken cancellationToken = default);
}
