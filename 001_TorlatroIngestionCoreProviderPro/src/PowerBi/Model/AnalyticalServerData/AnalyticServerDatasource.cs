/*
 * Maps a data source entry from JSON, with its connection string, impersonation mode and a nested
 * mashup object.
 */
using System;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model.AnalyticalServerData
{
	public sealed class AnalyticServerDatasource
	{
		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("connectionString")]
		public string ConnectionString { get; set; }

		[JsonProperty("impersonationMode")]
		public string ImpersonationMode { get; set; }

		[JsonProperty("modifiedTime")]
		public DateTime ModifiedTime { get; set; }

		[JsonProperty(PropertyName = "mashup")]
		public Mashup Mashup { get; set; }
	}

	/// <summary>
	/// Keeps the "formulas" and "package" values as raw strings; nothing here parses or decodes
	/// them.
	/// </summary>
	public sealed class Mashup
	{
		[JsonProperty(PropertyName = "formulas")]
		public string Formulas { get; set; }

		[JsonProperty(PropertyName = "package")]
		public string Package { get; set; }
	}
}
