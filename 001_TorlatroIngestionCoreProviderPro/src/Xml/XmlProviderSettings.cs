/*
 * Settings for the XML provider; it declares no options, only a shared default.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Xml;

public sealed class XmlProviderSettings : ISetting<XmlProviderSettings>
{
    public static XmlProviderSettings Default { get; } = new();
}
