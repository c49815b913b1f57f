/*
 * Settings for the Entra provider, with no options of their own and one shared Default instance.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftEntra;

public class MicrosoftEntraSettings : ISetting<MicrosoftEntraSettings>
{
    public static MicrosoftEntraSettings Default { get; } = new();
}
