/*
 * Drains the local event storage into the event store. Each round asks the storage service for the
 * stored batches, turns each batch's JSON array into event data of its stored type, and appends
 * that data to the batch's stream. The batch is then deleted. Appends go through
 * EventStoreAppend.Run under the configured per-operation timeout. Because the delete comes after
 * the awaited append, a batch is removed only once its append has returned.
 */
using EventStore.Client;
using Torlatro.Ingestion.Communication.Configuration;
using Torlatro.Ingestion.Communication.Core;
using Torlatro.Ingestion.Communication.Core.Interfaces;
using Torlatro.Ingestion.Communication.Core.Publisher.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Services.EventStorage;

public sealed class EventStoragePublisher : IEventStoragePublisher
{
	private readonly IEventStorageService _eventStorageService;
	private readonly IEventStoreClientFactory _eventStoreClientFactory;
	private readonly ILogger<EventStoragePublisher> _logger;
	private readonly TimeSpan _operationTimeout;

	public EventStoragePublisher(
		IEventStorageService eventStorageService,
		IEventStoreClientFactory eventStoreClientFactory,
		IOptions<EventStoreDbConfig> config,
		ILogger<EventStoragePublisher> logger)
	{
		_eventStorageService = eventStorageService;
		_eventStoreClientFactory = eventStoreClientFactory;
		_logger = logger;
		// The setting is in whole seconds: an OperationTimeoutSeconds of 30 allows 30 seconds for
		// each append.
		_operationTimeout = TimeSpan.FromSeconds(config.Value.OperationTimeoutSeconds);
	}

	/// <summary>
	/// Works through the storage until it is empty. A failed append throws and leaves that batch
	/// and the ones after it stored.
	/// </summary>
	public async Task Publish(CancellationToken cancellationToken)
	{
		IReadOnlyCollection<PersistedEvent> events;
		// Load is called again after every pass, so batches stored while a pass runs are picked up
		// too; the loop stops only when Load returns an empty collection.
		while ((events = await _eventStorageService.Load()).Count > 0)
		{
			foreach (var persistedEvent in events)
			{
				// The stored JSON is the batch as a list of payloads, all of the stored type.
				var eventData = JArray.Parse(persistedEvent.JsonData)
					.Select(x => EventConverter.ToJsonEventData(x, persistedEvent.EventType))
					.ToList();

				// StreamState.Any appends without checking the stream's current version; "append:"
				// plus the stream name labels the operation passed to Run.
				await EventStoreAppend.Run(
					_eventStoreClientFactory,
					0,
					(client, token) => client.AppendToStreamAsync(persistedEvent.StreamName, StreamState.Any, eventData, cancellationToken: token),
					_operationTimeout,
					"append:" + persistedEvent.StreamName,
					cancellationToken);

				// Deleting only after the awaited append means a cancelled or failed append leaves
				// this batch stored for the next call.
				await _eventStorageService.Delete(persistedEvent);
				_logger.LogInformation(
					"Published stored event {@EventType} to stream {@Stream}",
					persistedEvent.EventType,
					persistedEvent.StreamName);
			}
		}
	}
}
