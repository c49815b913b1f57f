namespace Torlatro.Ingestion.Core.Provider.Providers.Airflow.Parsing;

/// <summary>
/// Reference to an Airflow dataset by URI + optional OpenLineage decomposition.
///
/// Airflow datasets come from tasks' `outlets`/`inlets`. When the operator inlet
/// is a custom `Dataset(uri=...)` rendering, the URI alone identifies the
/// dataset. When the operator returns OpenLineage facets, the namespace + name
/// pair are the canonical handoff.
/// </summary>
internal sealed record DatasetRef(
    string Uri,
    string? Namespace = null,
    string? Name = null,
    string Origin = "airflow_dataset")
{
    /// <summary>
    /// Build from an Airflow Dataset URI like
    /// `bigquery://example-project.example_dataset.EXAMPLE_TABLE`.
    /// </summary>
    public static DatasetRef FromAirflowDataset(string uri, IReadOnlyDictionary<string, object?>? extra = null)
    {
        // Airflow's typed Dataset(uri=..., extra={"ns": "...", "name": "..."}) shape.
        // Recognize it so the matcher can reach the namespace + name pair.
        if (extra is not null
            && extra.TryGetValue("ns", out var nsObj)
            && extra.TryGetValue("name", out var nameObj)
            && nsObj is string ns
            && nameObj is string name)
        {
            // The passed uri is discarded here; Uri is ns and name joined as the OpenLineage form. Both
            // extras must be strings, so a missing key or non-string value falls through to the
            // plain form.
            return new DatasetRef(
                Uri: $"{ns}/{name}".Replace("//", "/").Replace(":/", "://"),
                Namespace: ns,
                Name: name,
                Origin: "norravex_style_dataset");
        }
        // Namespace and Name stay null and Origin keeps its default, so only Uri identifies this
        // dataset.
        return new DatasetRef(Uri: uri);
    }

    /// <summary>
    /// Build from an OpenLineage dataset entry — canonical namespace + name pair.
    /// </summary>
    public static DatasetRef FromOpenLineageDataset(string ns, string name)
    {
        return new DatasetRef(
            Uri: $"{ns}/{name}".Replace("//", "/").Replace(":/", "://"),
            Namespace: ns,
            Name: name,
            Origin: "openlineage_dataset");
    }
}
