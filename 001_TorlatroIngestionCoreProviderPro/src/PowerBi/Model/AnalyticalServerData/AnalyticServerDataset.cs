/*
 * Maps a dataset's top-level analytical-server JSON: identity, compatibility level, four
 * timestamps and the nested "model" object.
 */
using System;
using Microsoft.PowerBI.Api.Models;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model.AnalyticalServerData
{
	public sealed class AnalyticServerDataset
	{
		[JsonProperty("name")]
		public string? Name { get; set; }

		[JsonProperty("id")]
		public string? Id { get; set; }

		[JsonProperty("compatibilityLevel")]
		public int CompatibilityLevel { get; set; }

		/// <summary>
		/// Non-nullable DateTimes, so any of these four keys missing from the JSON leaves
		/// DateTime.MinValue.
		/// </summary>
		[JsonProperty("createdTimestamp")]
		public DateTime CreatedTimestamp { get; set; }

		[JsonProperty("lastUpdate")]
		public DateTime LastUpdate { get; set; }

		[JsonProperty("lastSchemaUpdate")]
		public DateTime LastSchemaUpdate { get; set; }

		[JsonProperty("lastProcessed")]
		public DateTime LastProcessed { get; set; }

		[JsonProperty("model")]
		public AnalyticServerModel? ServerModel { get; set; }
	}
}
