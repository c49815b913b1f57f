namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric.Model.LineageData;

/// <summary>
/// A dataflow that writes to a lineage item, with the lineage nodes it reads.
/// </summary>
public sealed class LineageDataflow
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? TargetId { get; set; }
    public List<string> Sources { get; set; } = [];
}
