namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

/// <summary>
///     Thrown when a provider must abandon a paged listing and the run must fail with it.
///     Logging the reason is not enough on a listing: the ingestion engine removes every object
///     of the scanned set the run never claimed, so a listing that stopped early would follow
///     the log line with removals from the catalog
/// </summary>
public sealed class PaginationStoppedException(string message) : Exception(message);
