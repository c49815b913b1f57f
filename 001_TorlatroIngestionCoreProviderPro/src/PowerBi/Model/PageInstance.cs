using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model
{
	/// <summary>
	/// Represents a page instance.
	/// </summary>
	public sealed class PageInstance
	{
		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		[JsonProperty("name")]
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets the display name.
		/// </summary>
		[JsonProperty("displayName")]
		public string DisplayName { get; set; }

		/// <summary>
		/// Gets or sets the order.
		/// </summary>
		[JsonProperty("order")]
		public int? Order { get; set; }
	}
}
