/*
 * Lookup entity for ingestion event types, each with an integer id, an optional string key and the
 * events that reference it.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class IngestionEventType
{
	[Column("Ingestion_Event_Type_Id")]
	public int IngestionEventTypeId { get; set; }

	[Column("Enum_Key")]
	public string? EnumKey { get; set; }

	public ICollection<IngestionEvent> IngestionEvents { get; set; } = new HashSet<IngestionEvent>();
}
