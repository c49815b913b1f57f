/*
 * Declares no settings of its own; Default hands out one shared empty instance.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.ConfluentKafka;

public sealed class ConfluentKafkaSettings : ISetting<ConfluentKafkaSettings>
{
    public static ConfluentKafkaSettings Default { get; } = new();
}
