using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

using Google.Cloud.BigQuery.V2;
using Google.Apis.Bigquery.v2.Data;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

/// <summary>
/// <see cref="IBigQueryModelSource"/> over the real client.
/// </summary>
internal sealed class ClientBigQueryModelSource : IBigQueryModelSource
{
	private readonly BigQueryClient _client;

	public ClientBigQueryModelSource(BigQueryClient client)
	{
		_client = client;
	}

	// The client returns its own projections; we read the model resource, the only part a row needs.
	public async IAsyncEnumerable<Google.Apis.Bigquery.v2.Data.Model> ListModelsAsync(
		string projectId, string datasetId, [EnumeratorCancellation] CancellationToken ct)
	{
		// Cancellation goes through WithCancellation since the client call here takes no token of
		// its own.
		await foreach (var model in _client.ListModelsAsync(projectId, datasetId).WithCancellation(ct))
			yield return model.Resource;
	}
}
