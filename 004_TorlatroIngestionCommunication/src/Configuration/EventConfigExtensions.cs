/*
 * Registers the event store services in a dependency injection container, binds and validates the
 * "EventStore" configuration section, and fills the event type name map. AddEventStoreDb first
 * runs the caller's callback, then adds defaults with TryAdd, so services the callback registered
 * are kept. AddEventHandler and AddEventHandlers register handler classes as scoped, with the
 * handler interface resolving to the same scoped instance. Event names go to the static
 * EventTypeMapper rather than the container.
 */
using System.Reflection;
using Torlatro.Ingestion.Communication.Core;
using Torlatro.Ingestion.Communication.Core.Interfaces;
using Torlatro.Ingestion.Communication.Core.Publisher;
using Torlatro.Ingestion.Communication.Core.Publisher.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Torlatro.Ingestion.Shared;
using Torlatro.Ingestion.Shared.Services;

namespace Torlatro.Ingestion.Communication.Configuration;

public static class EventConfigExtensions
{
    private const string DefaultConfigKey = "EventStore";

    public static IServiceCollection AddEventStoreDb(
        this IServiceCollection services,
        IConfiguration configuration,
        Action<IServiceCollection>? configure = null)
    {
        // Runs before the TryAdd calls, so any service type registered here is skipped by them and
        // the caller's implementation wins.
        configure?.Invoke(services);

        AddEventStoreDbConfig(services, configuration);
        services.TryAddSingleton<IEventStoreClientFactory, EventStoreClientFactory>();
        services.TryAddSingleton<IEventBus, EventBus>();
        services.TryAddSingleton<IEventSubscriptionManager, EventStoreSubscriptionManager>();
        services.TryAddSingleton<ISubscriptionCheckpointStore, EventStoreSubscriptionCheckpointStore>();
        services.TryAddSingleton<IEventStoreMetadataManager, EventStoreMetadataManager>();
        services.TryAddSingleton<IEventPublisher, PersistentEventPublisher>();
        services.TryAddSingleton<ITimeService, TimeService>();
        // The folder comes from the top-level "WorkingFolder" key, not from the EventStore
        // section, and is read when the singleton is first resolved.
        services.TryAddSingleton<IEventStorageService>(s => new FileEventStorageService(
            s.GetRequiredService<ITimeService>(), configuration.GetValue<string>("WorkingFolder")!));
        services.TryAddSingleton<IEventStreamNameResolver, DefaultEventStreamResolver>();

        services.TryAddSingleton<IConcurrencyLimitProvider, SingleSlotLimitProvider>();

        services.TryAddScoped<EventMetadataProvider>();
        // The interface resolves to the concrete scoped instance, so both share one object per
        // scope.
        services.TryAddScoped<IEventMetadataProvider>(s => s.GetRequiredService<EventMetadataProvider>());

        // Runs on every call and throws ApplicationException for any IEvent type without a primary
        // EventTypeAttribute.
        DiscoverAndRegisterEvents();

        return services;
    }

    public static IServiceCollection AddEventStoreDbConfig(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // GetRequiredSection throws at registration if "EventStore" is absent.
        // ErrorOnUnknownConfiguration fails binding on keys with no matching property.
        // ValidateOnStart moves validation to host start instead of first use.
        services.AddOptions<EventStoreDbConfig>()
                .Bind(configuration.GetRequiredSection(DefaultConfigKey), options =>
                {
                    options.ErrorOnUnknownConfiguration = true;
                })
                .ValidateOnStart();

        // TryAddEnumerable keeps this validator from being added twice on repeated calls while
        // leaving other validators in place.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IValidateOptions<EventStoreDbConfig>, EventStoreDbConfigValidator>());

        return services;
    }

    public static IServiceCollection AddEventHandler<TEvent, TService, TImplementation>(
        this IServiceCollection services,
        string? eventTypeKey = null)
        where TEvent : IEvent
        where TService : class, IEventHandler<TEvent>
        where TImplementation : class, TService
    {
        services.AddScoped<TImplementation>();
        services.AddScoped<TService, TImplementation>(s => s.GetRequiredService<TImplementation>());
        // Default key is the full type name with dots replaced, e.g. Shop.Events.OrderCreated
        // becomes "Shop_Events_OrderCreated".
        eventTypeKey ??= typeof(TEvent).FullName!.Replace(".", "_");
        EventTypeMapper.AddCustomMap<TEvent>(eventTypeKey);
        return services;
    }

    public static IServiceCollection AddEventHandlers(this IServiceCollection services)
    {
        // Scans only assemblies already loaded into the AppDomain when this runs.
        var messageHandlerTypes = AppDomain.CurrentDomain.GetAssemblies()
                                           .SelectMany(a => a.GetTypes())
                                           .Where(x => !x.IsInterface && !x.IsAbstract && !x.IsGenericTypeDefinition)
                                           .Where(x => x.GetInterfaces()
                                                        .Any(
                                                            i => i.IsGenericType &&
                                                                 i.GetGenericTypeDefinition() == typeof(IEventHandler<>)))
                                           .ToList();

        foreach (var type in messageHandlerTypes)
        {
            services.AddScoped(type);
            // Only the first closed IEventHandler<> interface the type reports is registered, and
            // it resolves to the same scoped instance as the class.
            services.AddScoped(type.GetInterfaces().First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEventHandler<>)),
                s => s.GetRequiredService(type));
        }

        return services;
    }

    public static void DiscoverAndRegisterEvents()
    {
        var eventTypes = TypeUtil.TypesImplementingInterface(typeof(IEvent));

        foreach (var eventType in eventTypes)
        {
            // Grouping by IsPrimary means a missing group yields an empty sequence rather than
            // throwing; if several primaries exist, only the first is used.
            var eventAttributes = eventType.GetCustomAttributes<EventTypeAttribute>().ToLookup(x => x.IsPrimary);
            var primaryType = eventAttributes[true].FirstOrDefault();
            if (primaryType == null)
            {
                throw new ApplicationException("Missing primary event type attribute: " + eventType.FullName);
            }

            foreach (var alias in eventAttributes[false])
            {
                EventTypeMapper.AddCustomMap(eventType, alias.Type);
            }

            // The primary name is mapped last, so it is the name the type is written under.
            EventTypeMapper.AddCustomMap(eventType, primaryType.Type);
        }
    }
}
