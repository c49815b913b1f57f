/*
 * Moves entries from an options object's OptionalSettings bag onto its matching writable public
 * properties. Each value is converted to the property's type and set. Keys that match no eligible
 * property, or that hold null for a non-nullable value type, stay in the bag. The bag is then
 * replaced by what is left, or by null when every entry was applied.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

public static class OptionalSettingsOverrideHelper
{
    /// <summary>
    /// These two properties and any property marked SensitiveInfoAttribute can never be set from
    /// the bag.
    /// </summary>
    private static readonly HashSet<string> ExcludedProperties = new(StringComparer.OrdinalIgnoreCase)
    {
        nameof(ConnectionOptionsBase.EncryptedFields),
        nameof(IHasOptionalSettings.OptionalSettings)
    };

    public static void ApplyOverrides(IHasOptionalSettings options)
    {
        if (options.OptionalSettings == null || options.OptionalSettings.Count == 0)
            return;

        // Lookup is by name, case-insensitive, so a key "port" reaches a property Port.
        var propertyMap = options.GetType()
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanWrite && !ExcludedProperties.Contains(p.Name) && !Attribute.IsDefined(p, typeof(SensitiveInfoAttribute)))
            .ToDictionary(p => p.Name, p => p, StringComparer.OrdinalIgnoreCase);

        var remaining = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        foreach (var (key, rawValue) in options.OptionalSettings)
        {
            if (propertyMap.TryGetValue(key, out var prop))
            {
                var targetType = prop.PropertyType;

                // Guard: can't convert null to non-nullable value type — keep in OptionalSettings
                if (rawValue == null && targetType.IsValueType && Nullable.GetUnderlyingType(targetType) == null)
                {
                    // A null cannot be assigned to a plain int or bool, so the entry is kept
                    // rather than set.
                    remaining[key] = rawValue;
                    continue;
                }

                var converted = ConvertValue(rawValue, targetType);
                prop.SetValue(options, converted);
            }
            else
            {
                remaining[key] = rawValue;
            }
        }

        // Example: {"Port": "5432", "Foo": 1} with an int Port sets Port to 5432 and leaves
        // OptionalSettings holding only Foo.
        options.OptionalSettings = remaining.Count > 0 ? remaining : null;
    }

    private static object ConvertValue(object value, Type targetType)
    {
        if (value == null) return null;

        var underlyingType = Nullable.GetUnderlyingType(targetType) ?? targetType;

        try
        {
            // JSON tokens convert against the full target type. Values already of the underlying
            // type pass as they are. Anything else goes through Convert.ChangeType, where "abc"
            // for an int raises FormatException, rethrown as InvalidOperationException.
            if (value is Newtonsoft.Json.Linq.JToken jToken)
                return jToken.ToObject(targetType);

            if (underlyingType.IsInstanceOfType(value))
                return value;

            return Convert.ChangeType(value, underlyingType);
        }
        catch (Exception e) when (e is InvalidCastException or FormatException)
        {
            throw new InvalidOperationException($"Cannot convert optional setting value '{value}' ({value.GetType().Name}) to {targetType.Name}", e);
        }
    }
}
