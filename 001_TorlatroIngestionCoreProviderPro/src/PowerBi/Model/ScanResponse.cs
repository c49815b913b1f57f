namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model
{
	/// <summary>
	/// Represents a response from scanning a workspace.
	/// </summary>
	public sealed class ScanResponse
	{
		/// <summary>
		/// Gets or sets the Id.
		/// </summary>
		public string? Id { get; set; }

		/// <summary>
		/// Gets or sets the created date and time.
		/// </summary>
		public string? CreatedDateTime { get; set; }

		/// <summary>
		/// Gets or sets the status.
		/// </summary>
		public string? Status { get; set; }
	}
}
