/*
 * Maps a culture entry by name, with its modified and structure-modified times taken from the
 * JSON.
 */
using System;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model.AnalyticalServerData
{
	public sealed class AnalyticServerCulture
	{
		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("modifiedTime")]
		public DateTime ModifiedTime { get; set; }

		[JsonProperty("structureModifiedTime")]
		public DateTime StructureModifiedTime { get; set; }
	}
}
