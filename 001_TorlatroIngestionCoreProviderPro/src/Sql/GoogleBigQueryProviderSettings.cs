using System;
using System.Collections.Generic;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

/// <summary>
/// Settings for the `Google BigQuery` provider.
/// </summary>
[JsonConverter(typeof(GoogleBigQueryProviderSettingsJsonConverter))]
public class GoogleBigQueryProviderSettings : ISetting<GoogleBigQueryProviderSettings>
{
    private readonly JObject _settings;
    private readonly JObject? _optionalSettings;

    // - Default and ceiling of the concurrent datasets.
    public const int DefaultMaxParallelDatasets = 8;
    /// <summary>
    /// Upper bound used by ParallelDatasets; larger values are clamped to this, values below 1
    /// become 1.
    /// </summary>
    public const int MaxMaxParallelDatasets = 16;

    /// <summary>
    /// Patterns of the `Projects` setting.
    /// </summary>
    [JsonIgnore]
    [TenantPattern(TenantPatternKind.Project)]
    public IEnumerable<string> ProjectsPatterns => GoogleBigQueryProjectSelector.PatternsOf(Projects);

    /// <summary>
    /// Patterns of the `DataformProjects` setting.
    /// </summary>
    [JsonIgnore]
    [TenantPattern(TenantPatternKind.Project)]
    public IEnumerable<string> DataformProjectsPatterns => GoogleBigQueryProjectSelector.PatternsOf(DataformProjects);

    /// <summary>
    /// Data Lineage: extract upstream/downstream lineage processes.
    /// </summary>
    public bool ScanLineage { get; init; } = false;

    /// <summary>
    /// Data Governance policy tags.
    /// </summary>
    public bool ScanGovernance { get; init; } = false;

    /// <summary>
    /// Storage statistics per dataset.
    /// </summary>
    public bool ScanStorageStats { get; init; } = false;

    /// <summary>
    /// Materialized views and external tables.
    /// </summary>
    public bool ScanMaterializedViewsExternal { get; init; } = false;

    /// <summary>
    /// BigQuery ML models.
    /// </summary>
    public bool ScanBqmlModels { get; init; } = false;

    /// <summary>
    /// Convert boolean values to numeric ones.
    /// </summary>
    public bool ConvertBooleanToNumeric { get; init; } = false;

    /// <summary>
    /// Concurrent datasets during extraction: `MaxParallelDatasets` clamped to 1-16.
    /// </summary>
    [JsonIgnore]
    public int ParallelDatasets => Math.Clamp(MaxParallelDatasets, 1, MaxMaxParallelDatasets);

    /// <summary>
    /// Dataset patterns; an empty collection means every dataset.
    /// </summary>
    public IReadOnlyCollection<string> Datasets { get; init; } = Array.Empty<string>();

    /// <summary>
    /// BigQuery projects to query.
    /// </summary>
    public IReadOnlyCollection<string> Projects { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Dataform projects.
    /// </summary>
    public IReadOnlyCollection<string> DataformProjects { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Dataform locations.
    /// </summary>
    public IReadOnlyCollection<string> DataformLocations { get; init; } = Array.Empty<string>();

    /// <summary>
    /// One location, a list of locations separated by ',' or ';', or `auto`.
    /// </summary>
    public string Region { get; init; } = string.Empty;

    /// <summary>
    /// Size of one batch of query results.
    /// </summary>
    public int BatchSize { get; init; } = 10_000;

    /// <summary>
    /// Concurrent datasets during extraction, clamped to 1-16 by `ParallelDatasets`.
    /// </summary>
    public int MaxParallelDatasets { get; init; } = DefaultMaxParallelDatasets;

    /// <summary>
    /// Whether job creation is optional.
    /// </summary>
    public bool JobCreationOptional { get; init; } = true;

    public GoogleBigQueryProviderSettings(JObject settings, JObject? optionalSettings)
    {
        _settings = settings;
        _optionalSettings = optionalSettings;
    }

    /// <summary>
    /// A key missing from both objects, or not a string, yields an empty string.
    /// </summary>
    public string GetSetting(string key) => _settings.GetValue<string>(_optionalSettings, JTokenType.String, key, string.Empty);

    /// <summary>
    /// Built from an empty object, so every property keeps its initializer default.
    /// </summary>
    public static GoogleBigQueryProviderSettings Default { get; } = new(new JObject(), null);

    private class GoogleBigQueryProviderSettingsJsonConverter : JsonConverter<GoogleBigQueryProviderSettings>
    {
        private const string OptionalPropertyName = "OptionalSettings";

        /// <summary>
        /// Never called, because CanWrite is false and the serializer writes the type without this
        /// converter.
        /// </summary>
        public override void WriteJson(JsonWriter writer, GoogleBigQueryProviderSettings value, JsonSerializer serializer) => throw new NotSupportedException("Unnecessary because CanRead is false. The type will skip the converter.");

        public override GoogleBigQueryProviderSettings ReadJson(JsonReader reader, Type objectType, GoogleBigQueryProviderSettings existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var jsonObject = JObject.Load(reader);
            // Each value is looked up with both the main object and the "OptionalSettings" object.
            var optionalSettings = jsonObject.GetOptionalToken(OptionalPropertyName);

            // Defaults here must match the property initializers, or Default and a read of an
            // empty object would disagree.
            return new GoogleBigQueryProviderSettings(jsonObject, optionalSettings)
            {
                Datasets = jsonObject.GetArray(optionalSettings, "Datasets", Array.Empty<string>()),
                Projects = jsonObject.GetArray(optionalSettings, "Projects", Array.Empty<string>()),
                DataformProjects = jsonObject.GetArray(optionalSettings, "DataformProjects", Array.Empty<string>()),
                DataformLocations = jsonObject.GetArray(optionalSettings, "DataformLocations", Array.Empty<string>()),
                BatchSize = jsonObject.GetValue<int>(optionalSettings, JTokenType.Integer, "BatchSize", 10_000),
                ConvertBooleanToNumeric = jsonObject.GetValue<bool>(optionalSettings, JTokenType.Boolean, "ConvertBooleanToNumeric", false),
                MaxParallelDatasets = jsonObject.GetValue<int>(optionalSettings, JTokenType.Integer, "MaxParallelDatasets", DefaultMaxParallelDatasets),
                JobCreationOptional = jsonObject.GetValue<bool>(optionalSettings, JTokenType.Boolean, "JobCreationOptional", true),
                Region = jsonObject.GetValue<string>(optionalSettings, JTokenType.String, "Region", string.Empty),
                ScanLineage = jsonObject.GetValue<bool>(optionalSettings, JTokenType.Boolean, "ScanLineage", false),
                ScanGovernance = jsonObject.GetValue<bool>(optionalSettings, JTokenType.Boolean, "ScanGovernance", false),
                ScanStorageStats = jsonObject.GetValue<bool>(optionalSettings, JTokenType.Boolean, "ScanStorageStats", false),
                ScanMaterializedViewsExternal = jsonObject.GetValue<bool>(optionalSettings, JTokenType.Boolean, "ScanMaterializedViewsExternal", false),
                ScanBqmlModels = jsonObject.GetValue<bool>(optionalSettings, JTokenType.Boolean, "ScanBqmlModels", false)
            };
        }

        public override bool CanWrite => false;
    }
}
