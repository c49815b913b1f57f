/*
 * Registers the services an ingest run resolves from the container. Two typed HTTP clients point
 * at the IngestionCloud URL: the cloud service client sends each request through
 * TokenAuthHeaderHandler, while the access token client has no such handler. Both read
 * ExternalLoadConfiguration from the container when a client is created, so it must be registered
 * before either is first resolved. The remaining lines choose singleton or scoped lifetimes for
 * crypto, storage, runner and operation types.
 */
using Torlatro.Ingestion.Core.Crypto;
using Torlatro.Ingestion.Core.Provider.Common;
using Torlatro.Ingestion.Core.Provider.Interface;
using Torlatro.Ingestion.Core.Provider.Operation;
using Torlatro.Ingestion.Core.Provider.Providers;
using Torlatro.Ingestion.Shared;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Shared.Environment;
using Torlatro.Ingestion.Shared.Query;
using Torlatro.Ingestion.Shared.Security;
using Torlatro.Ingestion.Shared.Services;
using Torlatro.Ingestion.Shared.Storage;
using BelnoNex.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BelnoNex.Configuration;

internal static class ServiceConfiguration
{
    public static IServiceCollection AddServices(this IServiceCollection services, IConfiguration configuration)
    {
        // Token-exchange pipeline.
        services.AddScoped<Auth.TokenAuthHeaderHandler>();
        // This lambda runs when the typed client is created, not at registration; it resolves the
        // configuration singleton that IngestCommand adds.
        services.AddHttpClient<IIngestionCloudServiceClient, IngestionCloudServiceClient>((provider, client) =>
                {
                    var ic = provider.GetRequiredService<ExternalLoadConfiguration>().IngestionCloud;
                    // With no IngestionCloud section the client keeps no BaseAddress or custom
                    // timeout, so its requests need absolute URIs.
                    if (ic is null)
                        return; // missing section

                    // TrimEnd drops every trailing slash, so 'base//' becomes 'base'; UrlAddress
                    // must be absolute or the Uri constructor throws.
                    client.BaseAddress = new Uri(ic.UrlAddress.TrimEnd('/'));
                    // Prefer HTTP/2; RequestVersionOrLower lets a downlevel endpoint fall back to HTTP/1.1.
                    client.DefaultRequestVersion = System.Net.HttpVersion.Version20;
                    client.DefaultVersionPolicy = System.Net.Http.HttpVersionPolicy.RequestVersionOrLower;

                    var timeout = ic.Timeout ?? ExternalLoadConfiguration.IngestionCloudConfiguration.DefaultTimeout;
                    // Both a missing and a zero timeout fall back to the default: null and
                    // TimeSpan.Zero give DefaultTimeout, while two minutes stays two minutes.
                    client.Timeout = timeout == TimeSpan.Zero ? ExternalLoadConfiguration.IngestionCloudConfiguration.DefaultTimeout : timeout;
                })
            .AddHttpMessageHandler<Auth.TokenAuthHeaderHandler>()
            .AddDefaultHttpResilience(maxRetryCount: 3);

        // Deliberately no auth header — this is the call that *obtains* it.
        services.AddHttpClient<IAccessTokenProvider, AccessTokenProvider>((provider, client) =>
                {
                    // Same lookup and missing-section return as the cloud client, but the client's
                    // Timeout is left unchanged.
                    var ic = provider.GetRequiredService<ExternalLoadConfiguration>().IngestionCloud;
                    if (ic is null)
                        return;

                    client.BaseAddress = new Uri(ic.UrlAddress.TrimEnd('/'));
                    client.DefaultRequestVersion = System.Net.HttpVersion.Version20;
                    client.DefaultVersionPolicy = System.Net.Http.HttpVersionPolicy.RequestVersionOrLower;
                })
            .AddDefaultHttpResilience(maxRetryCount: 3);

        // Singleton, so one token cache is shared by every scope for the life of the host.
        services.AddSingleton<AccessTokenCache>();

        services.AddSingleton<ITimeService, TimeService>();
        services.AddScoped<IngestionCorrelationContext>();
        // Forwards the interface to the concrete registration, so within one scope both resolve to
        // the same context instance rather than two.
        services.AddScoped<IIngestionCorrelationContext>(s => s.GetRequiredService<IngestionCorrelationContext>());
        services.AddSingleton<ICryptographyKeyProvider, InMemoryCryptographyKeyProvider>();

        services.AddSingleton<IDecryptor, AesDecryptor>();
        services.AddSingleton<ITenantCredentialCipher, LegacyCredentialCipher>();
        services.AddSingleton<IEnvConfigurationProvider, RuntimeEnvConfigurationProvider>();
        // Scoped, so each DI scope gets its own storage instance.
        services.AddScoped<IIngestionOutputStorage, FileOutputStorage>();

        services.AddScoped<ExternalLoadRunner>();
        services.AddScoped<RuntimeIngestionLogger>();
        services.AddScoped<RuntimeRetentionService>();
        services.AddScoped<LocalRestartService>();

        // Factories and all operation types are scoped; any of them taking the correlation context
        // or storage get the instance of their own scope.
        services.AddScoped<OperationFactory>();
        services.AddScoped<ProviderFactory>();
        services.AddScoped<DatabaseOperation>();
        services.AddScoped<JsonRestApiOperation>();
        services.AddScoped<JsonRestQueryApiOperation>();
        services.AddScoped<FileRestApiDataOperation>();
        services.AddScoped<JsonLiteQueryApiOperation>();
        services.AddScoped<BigQueryOperation>();
        services.AddScoped<SapHanaOperation>();
        services.AddScoped<FileOperation>();

        // One shared limits object serves every consumer.
        services.AddSingleton(DecompressionLimits.Default);

        // When the Proxy:UseDefaultCredentials key is absent, the value passed is true.
        services.AddProviderHttpEgress(configuration.GetValue<bool>("Proxy:UseDefaultCredentials", true));

        return services;
    }
}
