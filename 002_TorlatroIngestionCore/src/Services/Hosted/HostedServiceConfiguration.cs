/*
 * Registration helpers that pair each service contribution with the hosted service that consumes
 * it. AddHostedService registers a given hosted type only once, so repeated calls add more
 * initializers or subscription configurations while a single InitializationHostedService or
 * EventSubscriptionBackgroundService runs them all.
 */
using System.Diagnostics.CodeAnalysis;
using Torlatro.Ingestion.Communication.Core.Subscription;
using Torlatro.Ingestion.Core.Services.EventStorage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Torlatro.Ingestion.Core.Services.Hosted;

public static class HostedServiceConfiguration
{
	public static IServiceCollection
		AddOnStartupInitialization<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] TImplementation>(
			this IServiceCollection services)
		where TImplementation : class, IOnStartupInitialization
	{
		services.AddSingleton<IOnStartupInitialization, TImplementation>();
		services.AddHostedService<InitializationHostedService>();

		return services;
	}
	
	public static IServiceCollection AddPersistedEventsWorker(this IServiceCollection services)
	{
		// TryAddSingleton keeps any IEventStoragePublisher registered earlier, so that
		// registration wins over the default.
		services.TryAddSingleton<IEventStoragePublisher, EventStoragePublisher>();
		services.AddHostedService<PersistedEventsBackgroundService>();

		return services;
	}
	
	public static IServiceCollection AddEventsSubscription(this IServiceCollection services,
		Action<SubscriptionBuilder> configure)
	{
		services.AddSingleton(configure);
		services.AddHostedService<EventSubscriptionBackgroundService>();

		return services;
	}
	
	public static IServiceCollection AddEventsSubscription(this IServiceCollection services,
		Func<IServiceProvider, SubscriptionBuilder> configure)
	{
		// Overload resolution picks the factory form of AddSingleton, so the container registers a
		// SubscriptionBuilder that reaches the subscription service through its
		// IEnumerable<SubscriptionBuilder>.
		services.AddSingleton(configure);
		services.AddHostedService<EventSubscriptionBackgroundService>();

		return services;
	}
}
