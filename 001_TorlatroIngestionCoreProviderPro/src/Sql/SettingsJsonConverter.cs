/*
 * Reads typed values and string lists from a settings object, with a nested optional object used
 * as a second place to look.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

internal static class SettingsJsonConverter
{
    internal static T GetValue<T>(this JObject jObject, JObject optional, JTokenType type, string key, T defaultValue)
    {
        // The key match ignores case, and the token type must match exactly. An integer is not
        // read as a string.
        if (jObject.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var value) && value.Type == type)
        {
            var castedValue = value.Value<T>();

            return castedValue ?? defaultValue;
        }

        // The recursion passes null as the optional object, so only one nested level is consulted.
        return optional == null ? defaultValue : GetValue(optional, null, type, key, defaultValue);
    }

    internal static JObject GetOptionalToken(this JObject jObject, string propertyName)
    {
        var property = jObject.Property(propertyName);

        if (property?.Value.Type == JTokenType.Object) return (JObject)property.Value;

        return null;
    }

    /// <summary>
    /// An absent property returns the value of <paramref name="optional"/>, or <paramref name="defaultValue"/>;
    /// an array returns its non-null strings, a string is split on ',' and ';', and any other
    /// token returns <paramref name="defaultValue"/>.
    /// </summary>
    internal static string[] GetArray(this JObject jObject, JObject optional, string key, string[] defaultValue)
    {
        if (jObject.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var jToken))
        {
            if (jToken.Type == JTokenType.Array)
                return jToken.Values<string>().Where(x => x != null).Cast<string>().ToArray();

            if (jToken.Type == JTokenType.String)
                return jToken.Value<string>()?.Split([',', ';'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) ?? [];

            return defaultValue;
        }

        return optional == null ? defaultValue : GetArray(optional, null, key, defaultValue);
    }
}
