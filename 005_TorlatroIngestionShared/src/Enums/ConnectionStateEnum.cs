/*
 * Defines three connection states with values 1 to 3; the private constructor takes the value
 * first and passes it to the base after the name.
 */
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Shared.Enums;

public sealed class ConnectionStateEnum : SmartEnum<ConnectionStateEnum>
{
    public static readonly ConnectionStateEnum Active = new(1, "active");
    public static readonly ConnectionStateEnum Inactive = new(2, "inactive");
    public static readonly ConnectionStateEnum Deleted = new(3, "deleted");

    private ConnectionStateEnum(int value, string name) : base(name, value)
    {
    }
}
