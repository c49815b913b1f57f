/*
 * Defines active, inactive and deleted tenant states with values 1 to 3, matching the numbering of
 * the connection and data source states.
 */
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Shared.Enums;

public sealed class TenantStateEnum : SmartEnum<TenantStateEnum>
{
   public static readonly TenantStateEnum Active = new(1, "active");
   public static readonly TenantStateEnum Inactive = new(2, "inactive");
   public static readonly TenantStateEnum Deleted = new(3, "deleted");

   private TenantStateEnum(int value, string name) : base(name, value)
   {
   }
}
