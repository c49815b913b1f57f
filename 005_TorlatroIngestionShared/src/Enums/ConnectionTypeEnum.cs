/*
 * Defines the shared (1) and private (2) connection types; the constructor reorders its
 * value-first arguments into the base's name-first order.
 */
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Shared.Enums;

public sealed class ConnectionTypeEnum : SmartEnum<ConnectionTypeEnum>
{
    public static readonly ConnectionTypeEnum Shared = new(1, "shared");
    public static readonly ConnectionTypeEnum Private = new(2, "private");

    private ConnectionTypeEnum(int value, string name) : base(name, value)
    {
    }
}
