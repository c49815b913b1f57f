using System;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model
{
	/// <summary>
	/// Represents an application user.
	/// </summary>
	public class ApplicationUser
	{
		/// <summary>
		/// Gets or sets the application user access right.
		/// Valid values are Read and ReadWrite.
		/// </summary>
		[JsonProperty(PropertyName = "appUserAccessRight")]
		public string AppUserAccessRight { get; set; }

		/// <summary>
		/// Gets or sets the email address.
		/// </summary>
		[JsonProperty(PropertyName = "emailAddress")]
		public string EmailAddress { get; set; }

		/// <summary>
		/// Gets or sets the display name.
		/// </summary>
		[JsonProperty(PropertyName = "displayName")]
		public string DisplayName { get; set; }

		/// <summary>
		/// Gets or sets the identifier.
		/// </summary>
		[JsonProperty(PropertyName = "identifier")]
		public string Identifier { get; set; }

		/// <summary>
		/// Gets or sets the graph ID.
		/// </summary>
		[JsonProperty(PropertyName = "graphId")]
		public Guid GraphId { get; set; }

		/// <summary>
		/// Gets or sets the principal type.
		/// </summary>
		[JsonProperty(PropertyName = "principalType")]
		public string PrincipalType { get; set; }

		/// <summary>
		/// Gets or sets the user type.
		/// </summary>
		[JsonProperty(PropertyName = "userType")]
		public string UserType { get; set; }
	}
}
