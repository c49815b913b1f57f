/*
 * Maps one column of an analytical-server model from JSON, with its flags, timestamps, a nested
 * attribute hierarchy and annotations. Every property takes the camelCase key named in its
 * attribute. Keys absent from the JSON leave strings and lists null, bools false and DateTimes at
 * DateTime.MinValue.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model.AnalyticalServerData
{
	public sealed class AnalyticServerColumn
	{
		[JsonProperty("type")]
		public string Type { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("dataType")]
		public string DataType { get; set; }

		[JsonProperty("isHidden")]
		public bool IsHidden { get; set; }

		[JsonProperty("isUnique")]
		public bool IsUnique { get; set; }

		[JsonProperty("isKey")]
		public bool IsKey { get; set; }

		[JsonProperty("isNullable")]
		public bool IsNullable { get; set; }

		[JsonProperty("modifiedTime")]
		public DateTime ModifiedTime { get; set; }

		[JsonProperty("structureModifiedTime")]
		public DateTime StructureModifiedTime { get; set; }

		[JsonProperty("refreshedTime")]
		public DateTime RefreshedTime { get; set; }

		[JsonProperty("attributeHierarchy")]
		public AnalyticServerAttributeHierarchy AttributeHierarchy { get; set; }

		[JsonProperty("sourceColumn")]
		public string SourceColumn { get; set; }

		[JsonProperty("formatString")]
		public string FormatString { get; set; }

		[JsonProperty("summarizeBy")]
		public string SummarizeBy { get; set; }

		[JsonProperty("annotations")]
		public List<AnalyticServerAnnotation> Annotations { get; set; }

		/// <summary>
		/// Nullable, so a missing key stays null and can be told apart from an explicit false.
		/// </summary>
		[JsonProperty("isNameInferred")]
		public bool? IsNameInferred { get; set; }

		[JsonProperty("isDataTypeInferred")]
		public bool? IsDataTypeInferred { get; set; }

		[JsonProperty("dataCategory")]
		public string DataCategory { get; set; }

		[JsonProperty("expression")]
		public string Expression { get; set; }

		/// <summary>
		/// Holds a column name as text, not a link to another AnalyticServerColumn instance.
		/// </summary>
		[JsonProperty("sortByColumn")]
		public string SortByColumn { get; set; }
	}
}
