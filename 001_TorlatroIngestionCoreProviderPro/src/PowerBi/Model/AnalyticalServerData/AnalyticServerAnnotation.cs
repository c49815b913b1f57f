/*
 * Maps one name/value annotation with its modification time from JSON, for use by column and
 * hierarchy models.
 */
using System;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model.AnalyticalServerData
{
	public sealed class AnalyticServerAnnotation
	{
		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("value")]
		public string Value { get; set; }

		[JsonProperty("modifiedTime")]
		public DateTime ModifiedTime { get; set; }
	}
}
