using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Torlatro.Ingestion.Core.Configuration;

public static class ServicesExtensions
{
    /// <summary>
    /// Combined with the delay cap, this bounds how long one failing operation keeps retrying before
    /// it surfaces.
    /// </summary>
    private const int MaxRetryCount = 10;
    private const int MaxRetryTime = 1;

    public static IServiceCollection AddSqlDbContext<T>(
        this IServiceCollection services, string connectionString, bool enableSensitiveLogging)
        where T : DbContext
    {
        services.AddDbContext<T>(options =>
        {
            options.ConfigureSqlServer(connectionString: connectionString, enableSensitiveLogging);
        });

        return services;
    }

    public static IServiceCollection AddSqlDbContextFactory<T>(
        this IServiceCollection services, string connectionString, bool enableSensitiveLogging)
        where T : DbContext
    {
        services.AddDbContextFactory<T>(options =>
        {
            options.ConfigureSqlServer(connectionString, enableSensitiveLogging);
        });

        return services;
    }

    public static void ConfigureSqlServer(
        this DbContextOptionsBuilder options,
        string connectionString, bool enableSensitiveLogging)
    {
        options.UseSqlServer(connectionString, sqlServerOptions =>
        {
            // EF's execution strategy backs off exponentially up to maxRetryDelay. Here that cap
            // is one second.
            sqlServerOptions.EnableRetryOnFailure(
                maxRetryCount: MaxRetryCount,
                maxRetryDelay: TimeSpan.FromSeconds(MaxRetryTime),
                errorNumbersToAdd: null);
        })
        .EnableSensitiveDataLogging(enableSensitiveLogging);
    }
}
