using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace Torlatro.Ingestion.Core.Provider.Providers
{
    public sealed partial class ProviderFactory
    {
        /// <summary>
        /// Builds a connector whose settings type has a Default. The logger is passed only when
        /// given, since ActivatorUtilities refuses an argument no constructor parameter takes.
        /// </summary>
        private TProvider InternalCreateProvider<TProvider, TOptions, TSettings>(string options, string settings, IIngestionLogger? logger = null)
            where TProvider : IProvider
            where TSettings : class, ISetting<TSettings>
        {
            var providerOptions = GetOptions<TOptions>(options);
            var providerSettings = GetSettings<TSettings>(settings) ?? TSettings.Default;

            return logger is null
                ? ActivatorUtilities.CreateInstance<TProvider>(_serviceProvider, providerOptions!, providerSettings)
                : ActivatorUtilities.CreateInstance<TProvider>(_serviceProvider, providerOptions!, providerSettings, logger);
        }
    }
}
