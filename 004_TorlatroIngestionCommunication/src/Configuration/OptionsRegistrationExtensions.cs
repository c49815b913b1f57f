using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace Torlatro.Ingestion.Communication.Configuration;

/// <summary>
/// Startup-validated options binding shared by the communication configuration types.
/// </summary>
public static class OptionsRegistrationExtensions
{
    /// <summary>
    /// Registers a strongly typed options binding from the given configuration section whose
    /// <see cref="IValidateOptions{TOptions}"/> validator is executed at host startup via
    /// <see cref="OptionsBuilderExtensions.ValidateOnStart{TOptions}"/>, so a missing or invalid
    /// configuration fails the host immediately instead of surfacing as a late runtime exception.
    /// </summary>
    public static IServiceCollection AddValidatedOptions<TOptions, TValidator>(
        this IServiceCollection services,
        string section)
        where TOptions : class
        where TValidator : class, IValidateOptions<TOptions>
    {
        // ValidateOnStart makes the host run every registered IValidateOptions when it starts,
        // instead of on first access to the options.
        services.AddOptions<TOptions>()
            .BindConfiguration(section)
            .ValidateOnStart();

        // TryAddEnumerable skips an identical validator registration, so calling this twice for
        // the same pair runs the validator only once.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IValidateOptions<TOptions>, TValidator>());

        return services;
    }
}
