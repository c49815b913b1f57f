/*
 * Fixes the value type of the two-parameter SmartEnum base to int.
 */
namespace Torlatro.Ingestion.Shared.Common;

public abstract class SmartEnum<TEnum> : SmartEnum<TEnum, int> where TEnum : SmartEnum<TEnum, int>
{
    protected SmartEnum(string name, int value) : base(name, value)
    {
    }
}
