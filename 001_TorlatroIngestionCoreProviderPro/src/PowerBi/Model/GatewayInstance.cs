using System;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model
{
	/// <summary>
	/// Represents a gateway instance.
	/// </summary>
	public class GatewayInstance
	{
		/// <summary>
		/// Gets or sets the id.
		/// </summary>
		[JsonProperty(PropertyName = "id")]
		public Guid Id { get; set; }

		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		[JsonProperty(PropertyName = "name")]
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets the type.
		/// </summary>
		[JsonProperty(PropertyName = "type")]
		public string Type { get; set; }

		/// <summary>
		/// Gets or sets the gateway annotation.
		/// </summary>
		[JsonProperty(PropertyName = "gatewayAnnotation")]
		public string GatewayAnnotation { get; set; }
	}
}
