/*
 * Maps a dataset refresh schedule from JSON; every member is nullable, so an absent key stays
 * null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model;

public sealed class RefreshScheduleInstance
{
	[JsonProperty("days")]
	public List<string>? Days { get; set; }

	[JsonProperty("times")]
	public List<string>? Times { get; set; }

	[JsonProperty("enabled")]
	public bool? Enabled { get; set; }

	[JsonProperty("localTimeZoneId")]
	public string? LocalTimeZoneId { get; set; }

	[JsonProperty("notifyOption")]
	public string? NotifyOption { get; set; }
}
