/*
 * Read-only view of a node row, copying IngestionNodeData's columns except that MessageVersionId
 * becomes a MessageType string and the navigation properties are left out.
 */
namespace Torlatro.Ingestion.Core.Model.Data;

public sealed class IngestionNodeVm
{
    public int      OffsetId                { get; init; }
    public int      IngestionId             { get; init; }
    public string   Action                  { get; init; }
    public string   MessageType             { get; init; }
    public string   KeyValue                { get; init; }
    public byte[]   KeyHash                 { get; init; }
    public string   ParentKeyValue          { get; init; }
    public byte[]   ParentKeyHash           { get; init; }
    public byte[]   Content                 { get; init; }
}
