/*
 * Names three results of a provider version check: skipped, compatible or mismatch.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

public enum ProviderVersionCompatibility
{
    SKIPPED,
    COMPATIBLE,
    MISMATCH
}
