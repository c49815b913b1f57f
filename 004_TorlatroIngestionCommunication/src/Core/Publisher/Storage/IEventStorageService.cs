/*
 * Saves events as stream name, type and string content, loads them in batches defaulting to ten,
 * and deletes them.
 */
namespace Torlatro.Ingestion.Communication.Core.Publisher.Storage;

using System.Collections.Generic;
using System.Threading.Tasks;

public interface IEventStorageService
{
    Task<PersistedEvent> Save(string streamName, string eventType, string content);
    Task<IReadOnlyCollection<PersistedEvent>> Load(int take = 10);
    Task Delete(PersistedEvent @event);
}
