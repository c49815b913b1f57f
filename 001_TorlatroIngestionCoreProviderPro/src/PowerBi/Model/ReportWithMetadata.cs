/*
 * Wraps a Power BI admin report so it can be serialized with more metadata. The constructor copies
 * only id, name, dataset id and the two URLs.
 */
using System;
using System.Collections.Generic;
using Microsoft.PowerBI.Api.Models;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model
{
	public sealed class ReportWithMetadata
	{

		public ReportWithMetadata(AdminReport report)
		{
			Id = report.Id;
			Name = report.Name;
			DatasetId = report.DatasetId;
			WebUrl = report.WebUrl;
			EmbedUrl = report.EmbedUrl;
		}

		[JsonProperty("id")]
		public Guid Id { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("webUrl")]
		public string WebUrl { get; set; }

		[JsonProperty("embedUrl")]
		public string EmbedUrl { get; set; }

		[JsonProperty("datasetId")]
		public string DatasetId { get; set; }

		/// <summary>
		/// Not set by the constructor: pages and modifiedBy stay null, and both DateTimes stay
		/// DateTime.MinValue until assigned.
		/// </summary>
		[JsonProperty("pages")]
		public List<PageInstance> Pages { get; set; }

		[JsonProperty("createdDateTime")]
		public DateTime CreatedDateTime { get; set; }

		[JsonProperty("modifiedDateTime")]
		public DateTime ModifiedDateTime { get; set; }

		[JsonProperty("modifiedBy")]
		public string ModifiedBy { get; set; }

		[JsonProperty("reportType")]
		public string ReportType { get; set; }
	}
}
