namespace Torlatro.Ingestion.Shared.Security;

// Number of entries and bytes of one extraction.
public sealed record ExtractionSummary(int Entries, long Bytes);
