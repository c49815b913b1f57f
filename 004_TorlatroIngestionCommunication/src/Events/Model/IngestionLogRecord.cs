/*
 * Immutable log entry pairing a timestamp and severity with a message and tag.
 */
namespace Torlatro.Ingestion.Communication.Events.Model;

public sealed record IngestionLogRecord(DateTime TimeStamp, int Severity, string Message, string Tag);
