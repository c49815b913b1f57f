using System.Reflection;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace Torlatro.Ingestion.Core.Provider.Providers
{
    public sealed partial class ProviderFactory
    {
        /// <summary>
        /// Builds a connector from its options and settings JSON: the settings fall back to the
        /// settings type's static <c>Default</c>, and the connector is created through DI, with the
        /// ingestion logger when one is given.
        /// </summary>
        private TProvider InternalCreateProvider<TProvider, TOptions, TSettings>(string options, string settings,
            IIngestionLogger? logger = null)
            where TProvider : IProvider
        {
            var providerOptions = GetOptions<TOptions>(options);
            object providerSettings = GetSettings<TSettings>(settings) ?? DefaultSettings<TSettings>();

            return logger is null
                ? ActivatorUtilities.CreateInstance<TProvider>(_serviceProvider, providerOptions!, providerSettings)
                : ActivatorUtilities.CreateInstance<TProvider>(_serviceProvider, providerOptions!, providerSettings, logger);
        }

        /// <summary>The settings type's static <c>Default</c>, a property or a field.</summary>
        private static TSettings DefaultSettings<TSettings>()
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Static;
            var value = typeof(TSettings).GetProperty("Default", flags)?.GetValue(null)
                        ?? typeof(TSettings).GetField("Default", flags)?.GetValue(null);
            return value is TSettings defaults
                ? defaults
                : throw new InvalidOperationException($"{typeof(TSettings).Name} has no static Default settings.");
        }
    }
}
