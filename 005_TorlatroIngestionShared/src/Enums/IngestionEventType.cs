/*
 * Defines a single ingestion event type, ingestion_completed, with value 1.
 */
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Shared.Enums;

public sealed class IngestionEventType : SmartEnum<IngestionEventType>
{
    public static readonly IngestionEventType IngestionCompleted = new("ingestion_completed", 1);

    private IngestionEventType(string name, int value) : base(name, value)
    {
    }
}
