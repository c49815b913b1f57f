/*
 * Turns a Power BI admin group into a JSON-serializable workspace whose reports and datasets are
 * wrapped in the richer metadata classes. Every other member is copied as it stands from the
 * group. The wrapped lists are new List instances, while users, dashboards, dataflows and
 * workbooks are the group's own list references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.PowerBI.Api.Models;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model
{
	public sealed class WorkspaceWithMetadata
	{
		public WorkspaceWithMetadata(AdminGroup group)
		{
			Id = group.Id;
			Name = group.Name;
			IsReadOnly = group.IsReadOnly;
			IsOnDedicatedCapacity = group.IsOnDedicatedCapacity;
			CapacityId = group.CapacityId;
			Description = group.Description;
			// Stored as text; a null type gives null instead of throwing.
			Type = group.Type?.ToString();
			State = group.State;
			// Assigns the same list references, so later changes through either object show in
			// both.
			Users = group.Users;
			// group.Reports and group.Datasets must be non-null, since Select throws on a null
			// source.
			Reports = group.Reports.Select(x => new ReportWithMetadata(x)).ToList();
			Dashboards = group.Dashboards;
			Datasets = group.Datasets.Select(x => new DatasetWithMetadata(x)).ToList();
			Dataflows = group.Dataflows;
			DataflowStorageId = group.DataflowStorageId;
			Workbooks = group.Workbooks;
		}

		[JsonProperty(PropertyName = "id")]
		public Guid? Id { get; set; }

		[JsonProperty(PropertyName = "name")]
		public string Name { get; set; }

		[JsonProperty(PropertyName = "isReadOnly")]
		public bool? IsReadOnly { get; set; }

		[JsonProperty(PropertyName = "isOnDedicatedCapacity")]
		public bool? IsOnDedicatedCapacity { get; set; }

		[JsonProperty(PropertyName = "capacityId")]
		public Guid? CapacityId { get; set; }

		[JsonProperty(PropertyName = "description")]
		public string Description { get; set; }

		[JsonProperty(PropertyName = "type")]
		public string Type { get; set; }

		[JsonProperty(PropertyName = "state")]
		public string State { get; set; }

		[JsonProperty(PropertyName = "users")]
		public IList<GroupUser> Users { get; set; }

		[JsonProperty(PropertyName = "reports")]
		public IList<ReportWithMetadata> Reports { get; set; }

		[JsonProperty(PropertyName = "dashboards")]
		public IList<AdminDashboard> Dashboards { get; set; }

		[JsonProperty(PropertyName = "datasets")]
		public IList<DatasetWithMetadata> Datasets { get; set; }

		[JsonProperty(PropertyName = "dataflows")]
		public IList<AdminDataflow> Dataflows { get; set; }

		[JsonProperty(PropertyName = "dataflowStorageId")]
		public Guid? DataflowStorageId { get; set; }

		[JsonProperty(PropertyName = "workbooks")]
		public IList<Workbook> Workbooks { get; set; }
	}
}
