/*
 * Defines active, inactive and deleted data source states with values 1 to 3, the same names and
 * numbering as the connection states.
 */
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Shared.Enums;

public sealed class DataSourceStateEnum : SmartEnum<DataSourceStateEnum>
{
    public static readonly DataSourceStateEnum Active = new(1, "active");
    public static readonly DataSourceStateEnum Inactive = new(2, "inactive");
    public static readonly DataSourceStateEnum Deleted = new(3, "deleted");

    private DataSourceStateEnum(int value, string name) : base(name, value)
    {
    }
}
