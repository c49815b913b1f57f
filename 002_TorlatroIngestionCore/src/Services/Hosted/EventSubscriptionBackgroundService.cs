/*
 * Gathers subscription builders from two dependency-injection sources and hands them all to the
 * subscription manager when the host starts, then stops the manager when the host shuts down. Each
 * configuration callback fills its own fresh builder, and ready-made builders are appended after
 * them, so callback-built subscriptions come first in the list.
 */
using Torlatro.Ingestion.Communication.Core.Interfaces;
using Torlatro.Ingestion.Communication.Core.Subscription;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Core.Services.Hosted;

public sealed class EventSubscriptionBackgroundService : BackgroundService
{
	private readonly ILogger<EventSubscriptionBackgroundService> _logger;
	private readonly IEventSubscriptionManager _eventSubscriptionManager;
	/// <summary>
	/// Callbacks registered through AddEventsSubscription; each one fills its own new builder.
	/// </summary>
	private readonly IEnumerable<Action<SubscriptionBuilder>> _subscriptionBuilderConfigurations;
	private readonly IEnumerable<SubscriptionBuilder> _subscriptionBuilders;

	public EventSubscriptionBackgroundService(
		ILogger<EventSubscriptionBackgroundService> logger,
		IEventSubscriptionManager eventSubscriptionManager,
		IEnumerable<Action<SubscriptionBuilder>> subscriptionBuilderConfigurations,
		IEnumerable<SubscriptionBuilder> subscriptionBuilders)
	{
		_logger = logger;
		_eventSubscriptionManager = eventSubscriptionManager;
		_subscriptionBuilderConfigurations = subscriptionBuilderConfigurations;
		_subscriptionBuilders = subscriptionBuilders;
	}

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		await AddSubscriptions(stoppingToken);
	}

	public override async Task StopAsync(CancellationToken cancellationToken)
	{
		await _eventSubscriptionManager.Stop();

		_logger.LogInformation("Subscription service successfully stopped");
	}

	private async Task AddSubscriptions(CancellationToken stoppingToken)
	{
		var allBuilders = new List<SubscriptionBuilder>();

		foreach (var configuration in _subscriptionBuilderConfigurations)
		{
			var builder = new SubscriptionBuilder();

			configuration(builder);

			allBuilders.Add(builder);
		}

		// Builders resolved directly from the container follow the callback-built ones, including
		// those produced by factory registrations.
		allBuilders.AddRange(_subscriptionBuilders);

		await _eventSubscriptionManager.Subscribe(allBuilders, stoppingToken);

		// Reached only if Subscribe completes without throwing.
		_logger.LogInformation("All subscription connection tests successful");
	}
}
