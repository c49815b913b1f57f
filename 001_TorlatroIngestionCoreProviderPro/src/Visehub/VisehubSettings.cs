/*
 * Settings type with no members of its own beyond a shared Default instance built by the empty
 * constructor.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Visehub;

public sealed class VisehubSettings : ISetting<VisehubSettings>
{
    public VisehubSettings()
    {
    }

    public static VisehubSettings Default { get; } = new();
}
