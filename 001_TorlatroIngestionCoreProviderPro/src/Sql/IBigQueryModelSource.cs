/*
 * Streams the BigQuery models of one dataset in one project.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

internal interface IBigQueryModelSource
{
    IAsyncEnumerable<Google.Apis.Bigquery.v2.Data.Model> ListModelsAsync(
        string projectId, string datasetId, CancellationToken ct);
}
