/*
 * Defines three ingestion data kinds named F, A and D with values 0 to 2; this constructor already
 * takes the name first.
 */
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Shared.Enums;

public sealed class IngestionDataType : SmartEnum<IngestionDataType>
{
    public static readonly IngestionDataType Full = new("F", 0);
    public static readonly IngestionDataType Added = new("A", 1);
    public static readonly IngestionDataType Deleted = new("D", 2);

    private IngestionDataType(string name, int value) : base(name, value)
    {
    }
}
