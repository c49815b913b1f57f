using Torlatro.Ingestion.Core.Provider.Common.Logging;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.MicrosoftEntra;
using Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;
using Torlatro.Ingestion.Core.Provider.Providers.PowerBi;
using Torlatro.Ingestion.Shared;
using Torlatro.Ingestion.Shared.Security;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Torlatro.Ingestion.Core.Provider.Common;

/// <summary>
/// Registration extensions for <see cref="IServiceCollection"/> providers.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the provider services for real egress and the proxy credentials setting.
    /// </summary>
    /// <param name="services">The source service collection.</param>
    /// <param name="sendDefaultProxyCredentials">Whether proxy requests send the default credentials.</param>
    /// <returns>The modified service collection for further chaining.</returns>
    public static IServiceCollection AddProviderHttpEgress(
        this IServiceCollection services, bool sendDefaultProxyCredentials)
    {
        // PowerBi first, then MicrosoftFabric, then ProxyHttpClientFactory, then EntraHttpClientFactory.
        services.AddScoped<PowerBiAnalyticServerProvider>();
        services.AddScoped<MicrosoftFabricAnalyticServerProvider>();
        services.AddScoped<IProxyHttpClientFactory, ProxyHttpClientFactory>();
        services.AddScoped<IEntraHttpClientFactory, EntraHttpClientFactory>();

        // The caller's proxy credentials flag applies to every ProxyHttpClientFactory consumer.
        ProxyHttpClientFactory.SendDefaultProxyCredentials = sendDefaultProxyCredentials;

        return services.AddProviders();
    }

    /// <summary>
    /// Registers the shared provider services.
    /// </summary>
    /// <param name="services">The source service collection.</param>
    /// <returns>The modified service collection for further chaining.</returns>
    public static IServiceCollection AddProviders(this IServiceCollection services)
    {
        // TryAdd keeps any CustomHttpLogger registration already made.
        services.TryAddScoped<CustomHttpLogger>();

        // SSRF guard as the primary handler of every HttpClient.
        services.ConfigureHttpClientDefaults(builder =>
            builder.ConfigurePrimaryHttpMessageHandler(SsrfGuardedHttpHandler.CreateLenient));

        // Named clients with an overall timeout and a bounded retry policy.
        AddBoundedProviderClient(services, "keboola_client")
            .RemoveAllLoggers()
            .AddLogger<CustomHttpLogger>(wrapHandlersPipeline: true);
        AddBoundedProviderClient(services, "dbt_client");
        AddBoundedProviderClient(services, "metabase_client");

        AddBoundedProviderClient(services, "openapi_client");

        return services;
    }


    private static IHttpClientBuilder AddBoundedProviderClient(this IServiceCollection services, string name) =>
        services.AddHttpClient(name, (HttpClient client) =>
            {
                // The overall client timeout also limits the total time of all retries, not only
                // one attempt.
                client.Timeout = ProviderHttpTimeouts.Overall;
            }).AddDefaultHttpResilience(3, ProviderHttpTimeouts.PerAttempt);
}
