/*
 * Defines active, inactive and deleted worker states with values 1 to 3, swapping the value-first
 * constructor arguments into the base's name-first order.
 */
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Shared.Enums;

public sealed class WorkerStateEnum : SmartEnum<WorkerStateEnum>
{
    public static readonly WorkerStateEnum Active = new(1, "active");
    public static readonly WorkerStateEnum Inactive = new(2, "inactive");
    public static readonly WorkerStateEnum Deleted = new(3, "deleted");

    private WorkerStateEnum(int value, string name) : base(name, value)
    {
    }
}
