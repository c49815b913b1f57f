/*
 * Maps one hierarchy level: its name, ordinal position, the column it uses and its modified time.
 */
using System;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model.AnalyticalServerData
{
	public sealed class AnalyticServerLevel
	{
		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("ordinal")]
		public int Ordinal { get; set; }

		[JsonProperty("column")]
		public string Column { get; set; }

		[JsonProperty("modifiedTime")]
		public DateTime ModifiedTime { get; set; }
	}
}
