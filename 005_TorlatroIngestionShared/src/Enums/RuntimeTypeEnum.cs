/*
 * Defines the cloud-based (1) and self-hosted (2) runtime types, passing the value-first
 * constructor arguments to the base in name-first order.
 */
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Shared.Enums;

public sealed class RuntimeTypeEnum : SmartEnum<RuntimeTypeEnum>
{
   private RuntimeTypeEnum(int value, string name) : base(name, value)
   {
   }

   public static readonly RuntimeTypeEnum CloudBased = new(1, "cloud-based");
   public static readonly RuntimeTypeEnum SelfHosted = new(2, "self-hosted");
}
