/*
 * Holds one timeline event of an ingestion run: the run's key, an event type key and optional
 * event JSON, with navigations to IngestionRun and IngestionEventType.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

/// <summary>
/// The per-run event timeline (one row per lifecycle event).
/// </summary>
public sealed class IngestionEvent
{
    [Column("Ingestion_Event_Id")]
    public int IngestionEventId { get; set; }

    [Column("Ingestion_Id")]
    public int IngestionId { get; set; }

    [Column("Ingestion_Event_Type_Id")]
    public int IngestionEventTypeId { get; set; }

    [Column("Event_JSON")]
    public string? EventJson { get; set; }

    /// <summary>
    /// null! only quiets nullable warnings; these navigations stay null until EF Core loads them or
    /// a caller sets them.
    /// </summary>
    public IngestionRun IngestionRun { get; set; } = null!;

    public IngestionEventType IngestionEventType { get; set; } = null!;
}
