/*
 * Merges a Power BI admin dataset with extra metadata into one JSON-serializable object. The
 * AdminDataset constructor fills only the admin-API fields; tables, relationships, storage mode,
 * datasource usages, model timestamps, the server model and the refresh schedule stay null until
 * assigned elsewhere. The model-related keys reuse the names of AnalyticServerDataset, but here
 * every value is nullable, so an unfilled value is null, not DateTime.MinValue.
 */
using System;
using System.Collections.Generic;
using Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model.AnalyticalServerData;
using Microsoft.PowerBI.Api.Models;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model
{
	/// <summary>
	/// Represents a Power BI dataset with additional metadata.
	/// </summary>
	public sealed class DatasetWithMetadata
	{
		/// <summary>
		/// Copies fourteen admin fields one by one; dataset must be non-null, since its members are
		/// read directly.
		/// </summary>
		public DatasetWithMetadata(AdminDataset dataset)
		{
			Id = dataset.Id;
			Name = dataset.Name;
			ConfiguredBy = dataset.ConfiguredBy;
			AddRowsApiEnabled = dataset.AddRowsAPIEnabled;
			WebUrl = dataset.WebUrl;
			IsRefreshable = dataset.IsRefreshable;
			IsEffectiveIdentityRequired = dataset.IsEffectiveIdentityRequired;
			IsEffectiveIdentityRolesRequired = dataset.IsEffectiveIdentityRolesRequired;
			IsOnPremGatewayRequired = dataset.IsOnPremGatewayRequired;
			Encryption = dataset.Encryption;
			// Converts the offset to UTC and drops it: 10:00 at +02:00 becomes 08:00 UTC; a null
			// date stays null.
			CreatedDate = dataset.CreatedDate?.UtcDateTime;
			ContentProviderType = dataset.ContentProviderType;
			CreateReportEmbedUrl = dataset.CreateReportEmbedURL;
			QnaEmbedUrl = dataset.QnaEmbedURL;
		}

		/// <summary>
		/// Lets callers and JSON deserialization build an empty instance and set properties one at
		/// a time.
		/// </summary>
		public DatasetWithMetadata() {}

		[JsonProperty("id")] public string? Id { get; set; }
		[JsonProperty("name")] public string? Name { get; set; }
		[JsonProperty("configuredBy")] public string? ConfiguredBy { get; set; }
		[JsonProperty("addRowsAPIEnabled")] public bool? AddRowsApiEnabled { get; set; }
		[JsonProperty("webUrl")] public object? WebUrl { get; set; }
		[JsonProperty("isRefreshable")] public bool? IsRefreshable { get; set; }
		[JsonProperty("isEffectiveIdentityRequired")] public bool? IsEffectiveIdentityRequired { get; set; }
		[JsonProperty("isEffectiveIdentityRolesRequired")] public bool? IsEffectiveIdentityRolesRequired { get; set; }
		[JsonProperty("isOnPremGatewayRequired")] public bool? IsOnPremGatewayRequired { get; set; }
		[JsonProperty("encryption")] public object? Encryption { get; set; }
		[JsonProperty("createdDate")] public DateTime? CreatedDate { get; set; }
		[JsonProperty("contentProviderType")] public string? ContentProviderType { get; set; }
		[JsonProperty("createReportEmbedURL")] public string? CreateReportEmbedUrl { get; set; }
		[JsonProperty("qnaEmbedURL")] public string? QnaEmbedUrl { get; set; }
		/// <summary>
		/// Tables and relationships are kept as untyped objects, so their JSON shape passes through
		/// unchecked.
		/// </summary>
		[JsonProperty("tables")] public List<object>? Tables { get; set; }
		[JsonProperty("relationships")] public List<object>? Relationships { get; set; }
		[JsonProperty("targetStorageMode")] public string? TargetStorageMode { get; set; }
		[JsonProperty("datasourceUsages")] public List<DatasourceUsage>? DatasourceUsages { get; set; }
		[JsonProperty("compatibilityLevel")] public int? CompatibilityLevel { get; set; }
		[JsonProperty("createdTimestamp")] public DateTime? CreatedTimestamp { get; set; }
		[JsonProperty("lastUpdate")] public DateTime? LastUpdate { get; set; }
		[JsonProperty("lastSchemaUpdate")] public DateTime? LastSchemaUpdate { get; set; }
		[JsonProperty("lastProcessed")] public DateTime? LastProcessed { get; set; }
		[JsonProperty("model")] public AnalyticServerModel? ServerModel { get; set; }
		[JsonProperty("refreshSchedule")] public RefreshScheduleInstance? RefreshSchedule { get; set; }
	}
}
