/*
 * Maps a JSON object whose keys are PascalCase Version, Language and DynamicImprovement, unlike
 * the camelCase keys of sibling classes.
 */
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model.AnalyticalServerData
{
	public sealed class AnalyticServerContent
	{
		[JsonProperty("Version")]
		public string Version { get; set; }

		[JsonProperty("Language")]
		public string Language { get; set; }

		[JsonProperty("DynamicImprovement")]
		public string DynamicImprovement { get; set; }
	}
}
