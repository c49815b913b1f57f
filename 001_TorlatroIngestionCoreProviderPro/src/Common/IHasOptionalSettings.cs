/*
 * Exposes a nullable map of extra settings keyed by name, which callers can replace.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

public interface IHasOptionalSettings
{
    IReadOnlyDictionary<string, object>? OptionalSettings { get; set; }
}
