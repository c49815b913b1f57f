using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi
{
	/// <summary>
	/// Represents the connection options for the PowerBi provider.
	/// </summary>
	public sealed class PowerBiProviderConnectionOptions : ConnectionOptionsBase
	{
		/// <summary>
		/// Gets or sets the username for the PowerBi connection.
		/// </summary>
		public string User { get; set; } = string.Empty;

		/// <summary>
		/// Gets or sets the password for the PowerBi connection.
		/// </summary>
		[SensitiveInfo]
		public string Password { get; set; } = string.Empty;

		/// <summary>
		/// Gets or sets the proxy host.
		/// </summary>
		public string? ProxyHost { get; set; }

		/// <summary>
		/// Gets or sets the proxy port.
		/// </summary>
		public string? ProxyPort { get; set; }

		/// <summary>
		/// Optional, unlike User and Password, which default to an empty string rather than null.
		/// </summary>
		public string? ClientId { get; set; }

		/// <summary>
		/// Marked SensitiveInfo in the same way as Password.
		/// </summary>
		[SensitiveInfo]
		public string? ClientSecret { get; set; }

		/// <summary>
		/// Nullable like ClientId and ClientSecret, so all three can be left unset together.
		/// </summary>
		public string? TenantId { get; set; }
	}
}
