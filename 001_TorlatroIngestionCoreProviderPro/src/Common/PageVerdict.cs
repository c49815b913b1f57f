/*
 * Names four outcomes a paging step can reach: continue, exhausted, repeated or off host.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

public enum PageVerdict
{
    Continue,
    Exhausted,
    Repeated,
    OffHost
}
