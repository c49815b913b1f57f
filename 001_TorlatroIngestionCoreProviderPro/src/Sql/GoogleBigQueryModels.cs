/*
 * Turns the BigQuery ML model resources listed for one project and dataset into row arrays holding
 * an object key, the dataset's key, a name cut to 200 characters, the model type, and creation and
 * modification times in UTC. Collect drains the source, converts each model with ToRow, skips
 * models without an id and keeps only the first row for each object key.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Google.Apis.Bigquery.v2.Data;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

/// <summary>
/// ML models in one project's datasets. The object key is the model's project and dataset plus the model
/// id, so it stays unique across the datasets of one project.
/// </summary>
internal static class GoogleBigQueryModels
{
	private const string ObjectKeySeparator = "|\\|";
	private const string ModelSuffix = "|#|ml";
	private const string DatasetSuffix = "|#|s";

	internal const int MaxNameLength = 200;

	internal static object[]? ToRow(string scopeProject, string scopeDataset, Google.Apis.Bigquery.v2.Data.Model model)
	{
		var modelId = model.ModelReference?.ModelId;
		if (string.IsNullOrEmpty(modelId))
			return null;

		// An empty project or dataset in the model reference falls back to the scope the listing
		// was made for.
		var project = NonEmpty(model.ModelReference!.ProjectId) ?? scopeProject;
		var dataset = NonEmpty(model.ModelReference.DatasetId) ?? scopeDataset;
		var containerKey = project + ObjectKeySeparator + dataset;

		return
		[
			containerKey + ObjectKeySeparator + modelId + ModelSuffix,
			containerKey + DatasetSuffix,
			modelId.Length <= MaxNameLength ? modelId : modelId[..MaxNameLength],
			model.ModelType!,
			FromEpochMilliseconds(model.CreationTime),
			FromEpochMilliseconds(model.LastModifiedTime),
		];
	}

	/// <summary>
	/// Reads the value as milliseconds since the Unix epoch; a missing time stays null.
	/// </summary>
	internal static DateTime? FromEpochMilliseconds(long? milliseconds) =>
		milliseconds is { } value
			? DateTimeOffset.FromUnixTimeMilliseconds(value).UtcDateTime
			: null;

	internal static async Task<List<object[]>> Collect(IBigQueryModelSource source, string project,
		string dataset, CancellationToken ct)
	{
		var rows = new List<object[]>();
		var seen = new HashSet<string>(StringComparer.Ordinal);
		await foreach (var model in source.ListModelsAsync(project, dataset, ct).WithCancellation(ct))
		{
			var row = ToRow(project, dataset, model);
			// The first model with a given object key wins, and later duplicates are dropped.
			if (row is not null && seen.Add((string)row[0]))
				rows.Add(row);
		}
		return rows;
	}

	private static string? NonEmpty(string? value) =>
		string.IsNullOrEmpty(value) ? null : value;
}
