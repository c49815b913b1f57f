using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Core.Services.EventStorage;

/// <summary>
/// Appends locally stored events again at start and then every interval until the host stops.
/// </summary>
public sealed class PersistedEventsBackgroundService : BackgroundService
{
	private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

	private readonly IEventStoragePublisher _eventStoragePublisher;
	private readonly ILogger<PersistedEventsBackgroundService> _logger;

	public PersistedEventsBackgroundService(
		IEventStoragePublisher eventStoragePublisher,
		ILogger<PersistedEventsBackgroundService> logger)
	{
		_eventStoragePublisher = eventStoragePublisher;
		_logger = logger;
	}

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		using var timer = new PeriodicTimer(Interval);
		do
		{
			try
			{
				await _eventStoragePublisher.Publish(stoppingToken);
			}
			catch (Exception e) when (!stoppingToken.IsCancellationRequested)
			{
				// The batches stay stored and are tried again on the next tick.
				_logger.LogWarning(e, "Stored events could not be published");
			}
		}
		while (await timer.WaitForNextTickAsync(stoppingToken));
	}
}
