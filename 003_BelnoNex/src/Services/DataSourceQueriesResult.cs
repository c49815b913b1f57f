/*
 * Carries a data source's queries, provider version and optional cloud restart request.
 */
using Torlatro.Ingestion.Shared.Query;

namespace BelnoNex.Services;

public sealed record DataSourceQueriesResult(IReadOnlyCollection<IngestionQueryVm> Queries, string ProviderVersion, DateTimeOffset? RestartRequestedAt = null);
