using System.Reflection;
using System.Runtime.CompilerServices;
namespace Torlatro.Ingestion.Shared.Common;
public abstract class SmartEnum<TEnum, TValue> : IEquatable<SmartEnum<TEnum, TValue>>, IComparable<SmartEnum<TEnum, TValue>>
    where TEnum : SmartEnum<TEnum, TValue>
    where TValue : IEquatable<TValue>, IComparable<TValue>
{
    /// <summary>
    /// The reflection scan runs once, on first use of Items or any lookup, and every other cache
    /// below is built from its result.
    /// </summary>
    private static readonly Lazy<TEnum[]> EnumOptions = new(GetAllOptions, LazyThreadSafetyMode.ExecutionAndPublication);
    /// <summary>
    /// ToDictionary throws when two instances share a Name. Lazy caches that exception, so every
    /// later name lookup and Items rethrow it.
    /// </summary>
    private static readonly Lazy<Dictionary<string, TEnum>> FromNameItems = new(() => EnumOptions.Value.ToDictionary((TEnum item) => item.Name));
    private static readonly Lazy<IReadOnlyCollection<TEnum>> AllItems = new(() => FromNameItems.Value.Values.ToList().AsReadOnly());
    /// <summary>
    /// This map is built only when ignoreCase is first used. Names that differ only by case, such
    /// as Open and OPEN, make it throw.
    /// </summary>
    private static readonly Lazy<Dictionary<string, TEnum>> FromNameIgnoreCase = new(() => EnumOptions.Value.ToDictionary((TEnum item) => item.Name, StringComparer.OrdinalIgnoreCase));
    private static readonly Lazy<Dictionary<TValue, TEnum>> FromValueItems = new(delegate {
        Dictionary<TValue, TEnum> obj = new Dictionary<TValue, TEnum>();
        foreach (TEnum item in EnumOptions.Value)
        {
            // When values repeat, TryAdd keeps the first instance in name order. With Alpha and
            // Beta both valued 1, FromValue(1) returns Alpha.
            obj.TryAdd(item._value, item);
        }
        return obj;
    });
    private readonly TValue _value;
    public string Name { get; }

    /// <summary>
    ///     Represents the value of the smart enum.
    /// </summary>
    public TValue Value => _value;

    /// <summary>
    ///     Returns all instances of <typeparamref name="TEnum"/> declared as public static fields on types derived from it
    /// </summary>
    /// <returns>Instances of <typeparamref name="TEnum"/> ordered by name</returns>
    private static TEnum[] GetAllOptions()
    {
        Type baseType = typeof(TEnum);
        // Only the assembly that declares TEnum is scanned, so instances declared on derived types
        // in other assemblies are never listed. The filter also matches TEnum itself.
        return Assembly.GetAssembly(baseType).GetTypes().Where(baseType.IsAssignableFrom)
            .SelectMany(TypeExtensions.GetFieldsOfType<TEnum>).OrderBy(t => t.Name)
            .ToArray();
    }

    /// <summary>
    ///     Returns a collection of all instances of <typeparamref name="TEnum"/>
    /// </summary>
    public static IReadOnlyCollection<TEnum> Items => AllItems.Value;

    /// <summary>
    /// Name becomes a dictionary key, so a null name makes the first lookup throw.
    /// </summary>
    protected SmartEnum(string name, TValue value)
    {
        Name = name;
        _value = value;
    }

    /// <summary>
    ///     Finds the instance of a derived type with a matching name.
    /// </summary>
    /// <param name="name">The name of a type derived from <typeparamref name="TEnum"/></param>
    /// <param name="ignoreCase">If true, the method ignores the case of the characters in the <paramref name="name"/></param>
    /// <exception cref="ArgumentOutOfRangeException">No derived type has the specified name</exception>
    /// <returns>A instance of type derived from <typeparamref name="TEnum"/></returns>
    public static TEnum FromName(string name, bool ignoreCase = false)
    {
        Dictionary<string, TEnum> dictionary = (ignoreCase ? FromNameIgnoreCase.Value : FromNameItems.Value);
        // A null name throws ArgumentNullException from the dictionary, not
        // ArgumentOutOfRangeException.
        if (!dictionary.TryGetValue(name, out var value))
        {
            throw new ArgumentOutOfRangeException($"No {typeof(TEnum).Name} with Name \"{name}\" found.");
        }
        return value;
    }

    /// <summary>
    ///     Finds the instance of a derived type with a matching name or default value.
    /// </summary>
    /// <remarks>If the requested <paramref name="name"/> is not found, returns the <paramref name="defaultValue"/></remarks>
    /// <param name="name">The name of a type derived from <typeparamref name="TEnum"/></param>
    /// <param name="defaultValue">Default value returned if <paramref name="name"/> is not found.</param>
    /// <param name="ignoreCase">If true, the method ignores the case of the characters in the <paramref name="name"/></param>
    /// <returns>A instance of type derived from <typeparamref name="TEnum"/></returns>
    public static TEnum FromName(string name, TEnum defaultValue, bool ignoreCase = false)
    {
        Dictionary<string, TEnum> dictionary = (ignoreCase ? FromNameIgnoreCase.Value : FromNameItems.Value);
        return dictionary.GetValueOrDefault(name, defaultValue);
    }

    /// <summary>
    ///     Find the instance of a derived type with a matching value.
    /// </summary>
    /// <param name="value">The value of a type derived from <typeparamref name="TEnum"/></param>
    /// <exception cref="ArgumentOutOfRangeException">No derived type has the specified value</exception>
    /// <returns>A instance of type derived from <typeparamref name="TEnum"/></returns>
    public static TEnum FromValue(TValue value)
    {
        if (!FromValueItems.Value.TryGetValue(value, out var value2))
        {
            throw new ArgumentOutOfRangeException($"No {typeof(TEnum).Name} with Value \"{value}\" found.");
        }
        return value2;
    }

    /// <summary>
    ///     Finds the instance of a derived type with a matching value or default value.
    /// </summary>
    /// <remarks>If the requested <paramref name="value"/> is not found, returns the <paramref name="defaultValue"/></remarks>
    /// <param name="value">The value of a type derived from <typeparamref name="TEnum"/></param>
    /// <param name="defaultValue">Default value returned when the <paramref name="value"/> is not found.</param>
    /// <returns>A instance of type derived from <typeparamref name="TEnum"/></returns>
    public static TEnum FromValue(TValue value, TEnum defaultValue)
    {
        return FromValueItems.Value.GetValueOrDefault(value, defaultValue);
    }

    public override string ToString()
    {
        return Name;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override int GetHashCode()
    {
        // Hash and equality use Value only, so instances that share a value are equal and collide
        // as keys.
        return _value.GetHashCode();
    }

    /// <summary>
    ///     Returns a value that indicates whether <see cref="SmartEnum{TEnum,TValue}"/> and specified object are equal.
    /// </summary>
    /// <remarks>If the <paramref name="obj"/> cannot be safe cast to <see cref="SmartEnum{TEnum,TValue}"/> returns false.</remarks>
    public override bool Equals(object obj)
    {
        // Objects of another SmartEnum closure never match, because the type test fails.
        return obj is SmartEnum<TEnum, TValue> other && Equals(other);
    }

    public virtual bool Equals(SmartEnum<TEnum, TValue> other)
    {
        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return other is not null && _value.Equals(other._value);
    }

    public static bool operator ==(SmartEnum<TEnum, TValue> left, SmartEnum<TEnum, TValue> right)
    {
        // Two nulls compare equal. A null left and a non-null right compare unequal without
        // calling Equals.
        if (left is null)
        {
            return right is null;
        }
        return left.Equals(right);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool operator !=(SmartEnum<TEnum, TValue> left, SmartEnum<TEnum, TValue> right)
    {
        return !(left == right);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public virtual int CompareTo(SmartEnum<TEnum, TValue> other)
    {
        // other must not be null. CompareTo and the ordering operators throw
        // NullReferenceException on null.
        return _value.CompareTo(other._value);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool operator <(SmartEnum<TEnum, TValue> left, SmartEnum<TEnum, TValue> right)
    {
        // Ordering follows Value, not Name or declaration order.
        return left.CompareTo(right) < 0;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool operator <=(SmartEnum<TEnum, TValue> left, SmartEnum<TEnum, TValue> right)
    {
        return left.CompareTo(right) <= 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool operator >(SmartEnum<TEnum, TValue> left, SmartEnum<TEnum, TValue> right)
    {
        return left.CompareTo(right) > 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool operator >=(SmartEnum<TEnum, TValue> left, SmartEnum<TEnum, TValue> right)
    {
        return left.CompareTo(right) >= 0;
    }

    /// <summary>
    ///     Implicitly converts a <see cref="SmartEnum{TEnum,TValue}"/> to its value.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static implicit operator TValue(SmartEnum<TEnum, TValue> smartEnum)
    {
        // A null smartEnum throws NullReferenceException.
        return smartEnum._value;
    }

    /// <summary>
    ///     Explicitly converts a value to the matching <see cref="SmartEnum{TEnum,TValue}"/> instance.
    /// </summary>
    /// <remarks>Invalid conversions will result in a thrown <seealso cref="ArgumentOutOfRangeException"/>.</remarks>
    /// <seealso cref="FromValue(TValue)"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static explicit operator SmartEnum<TEnum, TValue>(TValue value)
    {
        return FromValue(value);
    }
}
