/*
 * Lets code register a configuration callback for one async flow. AddTestConfiguration applies
 * whatever Create stored earlier in that same flow and does nothing otherwise.
 */
using Microsoft.Extensions.Configuration;

namespace Torlatro.Ingestion.Core.Configuration;

public static class TestConfiguration
{
    private static readonly AsyncLocal<Action<IConfigurationBuilder>?> Current = new();

    public static IConfigurationBuilder AddTestConfiguration(this IConfigurationBuilder configurationBuilder)
    {
        Current.Value?.Invoke(configurationBuilder);
        return configurationBuilder;
    }

    public static void Create(Action<IConfigurationBuilder> action)
    {
        Current.Value = action;
    }
}
