using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model
{
	/// <summary>
	/// Represents the connection details for a PowerBI data source.
	/// </summary>
	public sealed class ConnectionDetails
	{
		/// <summary>
		/// Gets or sets the path.
		/// </summary>
		[JsonProperty("path")]
		public string? Path { get; set; }

		/// <summary>
		/// Gets or sets the server.
		/// </summary>
		[JsonProperty("server")]
		public string? Server { get; set; }

		/// <summary>
		/// Gets or sets the database.
		/// </summary>
		[JsonProperty("database")]
		public string? Database { get; set; }

		/// <summary>
		/// Gets or sets the URL.
		/// </summary>
		[JsonProperty("url")]
		public string? Url { get; set; }

		/// <summary>
		/// Holds the whole connection string, alongside the separate Path, Server, Database and Url
		/// values above.
		/// </summary>
		[JsonProperty("connectionString")]
		public string? ConnectionString { get; set; }
	}
}
