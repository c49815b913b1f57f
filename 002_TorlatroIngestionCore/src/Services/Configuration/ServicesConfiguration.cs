using Torlatro.Ingestion.Core.Configuration;
using Torlatro.Ingestion.Core.Infrastructure;
using Torlatro.Ingestion.Shared.Environment;
using Microsoft.Extensions.DependencyInjection;

namespace Torlatro.Ingestion.Core.Services.Configuration
{
    /// <summary>
    /// Service registration for the environment-configuration provider.
    /// </summary>
    public static class ServicesConfiguration
    {
        /// <summary>
        /// Registers the environment-configuration infrastructure: the singleton provider plus a
        /// <see cref="EnvironmentConfigurationContext"/> factory.
        /// </summary>
        public static IServiceCollection AddEnvironmentConfigurationProvider(
            this IServiceCollection services, string connectionString, bool sensitiveLogging)
        {
            // Singleton provider outlives any single context, so it should create contexts through
            // the factory registered below rather than take a scoped DbContext.
            services.AddSingleton<IEnvConfigurationProvider, EnvConfigurationProvider>();
            // Factory registration lets each configuration read open and dispose its own
            // short-lived context.
            services.AddSqlDbContextFactory<EnvironmentConfigurationContext>(
                connectionString, sensitiveLogging);

            // Returns the collection so registrations can be chained.
            return services;
        }
    }
}
