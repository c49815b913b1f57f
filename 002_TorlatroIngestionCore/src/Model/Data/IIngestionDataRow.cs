/*
 * Describes a data row with offset and ingestion ids, an optional message version id, and a
 * settable Action.
 */
namespace Torlatro.Ingestion.Core.Model.Data;

public interface IIngestionDataRow
{
    int OffsetId { get; }
    int IngestionId { get; }
    int? MessageVersionId { get; }

    string Action { get; set; }
}
