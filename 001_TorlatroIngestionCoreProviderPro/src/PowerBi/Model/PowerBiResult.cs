using System.Collections.Generic;
using Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model.AnalyticalServerData;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model
{
	/// <summary>
	/// Represents the result of calling PowerBi API to retrieve metadata.
	/// </summary>
	public sealed class PowerBiResult
	{
		/// <summary>
		/// Gets or sets the list of workspaces.
		/// </summary>
		[JsonProperty("workspaces")]
		public List<WorkspaceWithMetadata> Workspaces { get; set; }

		/// <summary>
		/// Gets or sets the list of data source instances.
		/// </summary>
		[JsonProperty("datasourceInstances")]
		public List<DatasourceInstance> DatasourceInstances { get; set; }

		/// <summary>
		/// Gets or sets the list of published Power BI applications (org apps).
		/// </summary>
		[JsonProperty("applications")]
		public List<ApplicationInstance> ApplicationInstances { get; set; }

		/// <summary>
		/// Gets or sets the list of gateways.
		/// </summary>
		[JsonProperty("gateways")]
		public List<GatewayInstance> GatewayInstances { get; set; }
	}
}
