using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model
{
	/// <summary>
	/// Represents a data source instance.
	/// </summary>
	public sealed class DatasourceInstance
	{
		/// <summary>
		/// Gets or sets the data source type.
		/// </summary>
		[JsonProperty("datasourceType")]
		public string? DatasourceType { get; set; }

		/// <summary>
		/// Gets or sets the connection details.
		/// </summary>
		[JsonProperty("connectionDetails")]
		public ConnectionDetails? ConnectionDetails { get; set; }

		/// <summary>
		/// Gets or sets the data source ID.
		/// </summary>
		[JsonProperty("datasourceId")]
		public string? DatasourceId { get; set; }

		/// <summary>
		/// Held as a string, while GatewayInstance.Id is a Guid, so matching the two needs a
		/// conversion.
		/// </summary>
		[JsonProperty("gatewayId")]
		public string? GatewayId { get; set; }
	}
}
