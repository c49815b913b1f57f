/*
 * Maps a JSON attribute-hierarchy object of state, modified time and refreshed time, nested under
 * each column's "attributeHierarchy" key.
 */
using System;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model.AnalyticalServerData
{
	public sealed class AnalyticServerAttributeHierarchy
	{
		[JsonProperty("state")]
		public string State { get; set; }

		[JsonProperty("modifiedTime")]
		public DateTime ModifiedTime { get; set; }

		[JsonProperty("refreshedTime")]
		public DateTime RefreshedTime { get; set; }
	}
}
