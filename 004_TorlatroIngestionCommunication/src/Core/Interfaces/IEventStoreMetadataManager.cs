/*
 * Sets a stream's metadata by handing a StreamMetadataBuilder to a caller-supplied configuration
 * action.
 */
namespace Torlatro.Ingestion.Communication.Core.Interfaces;

using System;
using System.Threading;
using System.Threading.Tasks;

public interface IEventStoreMetadataManager
{
    Task SetMetadata(string streamName, Action<EventStoreMetadataManager.StreamMetadataBuilder> configureAction,
        CancellationToken ct = default);
}
