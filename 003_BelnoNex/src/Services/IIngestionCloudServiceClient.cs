using Torlatro.Ingestion.Shared.Query;

namespace BelnoNex.Services;

/// <summary>
/// Client for ingestion cloud calls that are scoped to a data source guid.
/// </summary>
public interface IIngestionCloudServiceClient
{
	/// <summary>
	/// Uploads data of the data source to the ingestion cloud.
	/// </summary>
	Task UploadDataToIngestionCloud(Guid dataSourceGuid, string contentType, string fileName, Func<Stream> openStream, bool restart = false, DateTimeOffset? restartRequestedAt = null, CancellationToken ct = default);

	/// <summary>
	/// Downloads the queries of the data source from the ingestion cloud.
	/// </summary>
	Task<DataSourceQueriesResult> GetDataSourceQueries(Guid dataSourceGuid, CancellationToken ct = default);

	/// <summary>Reports a terminal failure for the run with the given data source guid.</summary>
	/// <param name="dataSourceGuid">The data source guid identifying the failing run.</param>
	/// <param name="reason">The operational failure reason.</param>
	/// <param name="logTail">Tail of captured provider and builder output, when available.</param>
	/// <param name="ct">The cancellation token.</param>
	Task ReportRunFailed(Guid dataSourceGuid, string reason, string? logTail = null, CancellationToken ct = default);

	/// <summary>
	/// Gets the runtime package source.
	/// </summary>
	/// <param name="ct">Cancellation token.</param>
	Task<IntegrationRuntimePackageSource> GetPackageSource(CancellationToken ct = default);
}
