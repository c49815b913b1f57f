using System.Collections.Generic;
using Serilog.Core;
using Serilog.Events;

namespace Torlatro.Ingestion.Shared.Logging
{
    /// <summary>
    /// Serilog enricher that replaces the VALUE of every secret-named structured property (per <see cref="SecretNames"/>) with the
    /// mask.
    /// </summary>
    public sealed class SecretMaskingEnricher : ILogEventEnricher
    {
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            // The list is created only when a secret name appears, so events without secrets
            // allocate nothing.
            List<string> secretNames = null;
            foreach (var name in logEvent.Properties.Keys)
            {
                if (SecretNames.IsSecret(name))
                {
                    (secretNames ??= []).Add(name);
                }
            }

            if (secretNames is null)
            {
                return;
            }

            // Properties are updated after enumeration, because changing them while iterating
            // Properties would invalidate the enumeration.
            foreach (var name in secretNames)
            {
                logEvent.AddOrUpdateProperty(new LogEventProperty(name, new ScalarValue(SecretNames.Mask)));
            }
        }
    }
}
