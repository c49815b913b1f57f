using System.Collections.Generic;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Security;
using Torlatro.Ingestion.Shared.Serialization;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi
{
	/// <summary>
	/// Represents the settings for the PowerBi provider.
	/// </summary>
	public sealed class PowerBiSettings : ISetting<PowerBiSettings>
	{
		/// <summary>
		/// Shared instance built from the property initializers alone. RemoveEmptyFields,
		/// DataSetSchema, DataSetExpressions, DataSourceDetails, GetArtifactUsers, Lineage and
		/// LoadDatasetRefreshSchedule start as true. IgnoreExcludedFiles, UsePowerBiAnalyticServer
		/// and LogResponses start as false. The four collections start empty, and the two filter
		/// expressions and WorkspaceTypes start as null. Every property is init-only, so the shared
		/// instance cannot be reassigned after construction and callers may reuse it. To get
		/// different values, build a new instance with an object initializer instead of changing
		/// this one. Changing any initializer changes this default for every caller that relies on
		/// it.
		/// </summary>
		public static PowerBiSettings Default { get; } = new PowerBiSettings();

		/// <summary>
		/// Gets a value indicating whether Power BI should ignore excluded files during scanning.
		/// Default value is false.
		/// </summary>
		public bool IgnoreExcludedFiles { get; init; }

		/// <summary>
		/// Represents the setting for using the Power BI Analytic Server.
		/// If true, Power BI will use the Analytic Server for analytics and data processing.
		/// If false, Power BI will use its own data processing and analytics capabilities.
		/// Default value is false.
		/// </summary>
		public bool UsePowerBiAnalyticServer { get; init; }

		/// <summary>
		/// Array of file extensions to exclude.
		/// </summary>
		[JsonConverter(typeof(SeparatedStringToArrayConverter))]
		public IReadOnlyCollection<string> ExcludedFileExtensions { get; init; } = [];

		/// <summary>
		/// Array of file system names to include (defines which data sources to scan).
		/// </summary>
		[JsonConverter(typeof(SeparatedStringToArrayConverter))]
		public IReadOnlyCollection<string> WhitelistedFileSystems { get; init; } = [];

		/// <summary>
		/// The workspace filter expression to apply when scanning.
		/// Example filter: "name contains 'Sales'"
		/// </summary>
		[TenantPattern(TenantPatternKind.PowerBiWorkspaceExpression)]
		public string? WorkspaceFilterExpression { get; init; }

		/// <summary>
		/// The workspace filter regular expression to apply when scanning.
		/// Example regular expression: "\b[-a-zabcdef]{5,}[\s.,;]"
		/// </summary>
		[TenantPattern(TenantPatternKind.RegularExpression)]
		public string? WorkspaceFilterRegularExpression { get; init; }

		/// <summary>
		/// Array of workspaces to include.
		/// </summary>
		[JsonConverter(typeof(SeparatedStringToArrayConverter))]
		public IReadOnlyCollection<string> IncludedWorkspaces { get; init; } = [];

		/// <summary>
		/// Array of workspaces to exclude.
		/// </summary>
		[JsonConverter(typeof(SeparatedStringToArrayConverter))]
		public IReadOnlyCollection<string> ExcludedWorkspaces { get; init; } = [];

		/// <summary>
		/// Any of the following workspace types: standard (My workspace), premium.
		/// </summary>
		public string? WorkspaceTypes { get; init; }

		/// <summary>
		/// Do not include emplty fields to the reponse.
		/// </summary>
		public bool RemoveEmptyFields { get; init; } = true;

		/// <summary>
		/// This option does not return the datasets schema. Schemas will be empty.
		/// The value is set of True.
		/// </summary>
		public bool DataSetSchema { get; init; } = true;
		/// <summary>
		/// This option does not return the datasets expressions & parameters. Expressions & parameters will be empty.
		/// The value is set of True.
		/// </summary>
		public bool DataSetExpressions { get; init; } = true;

		/// <summary>
		/// This option does not return the data source details (e.g. connection string). DataSourceDetails will be empty.
		/// The value is set of True.
		/// </summary>
		public bool DataSourceDetails { get; init; } = true;

		/// <summary>
		/// This option does not return the apps artifact users.
		/// The value is set of True.
		/// </summary>
		public bool GetArtifactUsers { get; init; } = true;

		/// <summary>
		/// This option does not return the artifact lineage (downstream dataflows, datasets, reports, dashboards).
		/// The value is set of True.
		/// </summary>
		public bool Lineage { get; init; } = true;

		/// <summary>
		/// This option does not return the artifact refresh schedule.
		/// The value is set of True.
		/// </summary>
		public bool LoadDatasetRefreshSchedule { get; init; } = true;

		// Whether to log raw HTTP responses to file in DEBUG builds (for troubleshooting atypical responses)
		public bool LogResponses { get; init; }
	}
}
