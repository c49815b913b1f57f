/*
 * Mutable holder for one factory's fields and lists of its child objects (pipelines, datasets,
 * triggers, runs and more), each kept as a raw JSON object. Every member is nullable and settable,
 * so any field may be missing.
 */
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.AzureDataFactory;

internal sealed class FactoryVm
{
    public const string MessageKey = "core_azure_data_factory_factory_api";

    public string? Name { get; set; }

    public string? Id { get; set; }

    public string? Type { get; set; }

    /// <summary>
    /// Typed as object, so it accepts a value of any shape.
    /// </summary>
    public object? Properties { get; set; }

    public string? ETag { get; set; }

    public string? Location { get; set; }

    public object? Identity { get; set; }

    public Dictionary<string, string>? Tags { get; set; }

    /// <summary>
    /// Each JObject keeps an item as untyped JSON rather than a model class.
    /// </summary>
    public List<JObject>? Pipelines { get; set; }

    public List<JObject>? Credentials { get; set; }

    public List<JObject>? Datasets { get; set; }

    public List<JObject>? Dataflows { get; set; }

    public List<JObject>? GlobalParameters { get; set; }

    public List<JObject>? IntegrationRuntimes { get; set; }

    public List<JObject>? LinkedServices { get; set; }

    public List<JObject>? Triggers { get; set; }

    public List<JObject>? PipelineRuns { get; set; }

    public List<JObject>? TriggerRuns { get; set; }
}
