using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model
{
	/// <summary>
	/// Represents an application instance.
	/// </summary>
	public class ApplicationInstance
	{
		/// <summary>
		/// Gets or sets the Id.
		/// </summary>
		[JsonProperty(PropertyName = "id")]
		public Guid Id { get; set; }

		/// <summary>
		/// Gets or sets the description.
		/// </summary>
		[JsonProperty(PropertyName = "description")]
		public string Description { get; set; }

		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		[JsonProperty(PropertyName = "name")]
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets the published by.
		/// </summary>
		[JsonProperty(PropertyName = "publishedBy")]
		public string PublishedBy { get; set; }

		/// <summary>
		/// Gets or sets the last update date and time.
		/// </summary>
		[JsonProperty(PropertyName = "lastUpdate")]
		public string LastUpdate { get; set; }

		/// <summary>
		/// Gets or sets the users list.
		/// </summary>
		[JsonProperty("users")]
		public List<ApplicationUser> Users { get; set; }
	}
}
