/*
 * Maps a named hierarchy with state, timestamps, annotations and its ordered levels from JSON.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model.AnalyticalServerData
{
	public sealed class AnalyticServerHierarchy
	{
		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("state")]
		public string State { get; set; }

		[JsonProperty("modifiedTime")]
		public DateTime ModifiedTime { get; set; }

		[JsonProperty("structureModifiedTime")]
		public DateTime StructureModifiedTime { get; set; }

		[JsonProperty("refreshedTime")]
		public DateTime RefreshedTime { get; set; }

		/// <summary>
		/// Keeps the JSON array order; each level's Ordinal carries its stated position.
		/// </summary>
		[JsonProperty("levels")]
		public List<AnalyticServerLevel> Levels { get; set; }

		[JsonProperty("annotations")]
		public List<AnalyticServerAnnotation> Annotations { get; set; }
	}
}
