/*
 * Read-only view of an edge row: init-only copies of IngestionEdgeData's columns, except that
 * MessageVersionId is replaced by a MessageType string and the navigation properties are dropped.
 */
namespace Torlatro.Ingestion.Core.Model.Data;

public sealed class IngestionEdgeVm
{
    public int      OffsetId                { get; init; }
    public int      IngestionId             { get; init; }
    public string   Action                  { get; init; }
    public string   MessageType             { get; init; }
    public string   RelationTypeKey         { get; init; }
    public byte[]   KeyHash                 { get; init; }
    public string   FromKeyValue            { get; init; }
    public byte[]   FromKeyHash             { get; init; }
    public string   ToKeyValue              { get; init; }
    public byte[]   ToKeyHash               { get; init; }
    public byte[]   Content                 { get; init; }
}
