/*
 * Merges two string-keyed dictionaries into a new one, with entries from the second winning; where
 * the second holds a JObject, it is deep-merged into the first's value for that key instead of
 * replacing it.
 */
using System.Collections.Generic;
using Torlatro.Ingestion.Shared.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Shared.Helpers;

/// <summary>
/// Utility class for JSON.
/// </summary>
public static class JsonUtility
{
    /// <summary>
    /// Deeply merge two dictionaries.
    /// </summary>
    /// <param name="first">First dictionary.</param>
    /// <param name="second">Second dictionary.</param>
    /// <returns>Merged dictionary</returns>
    public static CaseInsensitiveDictionary<object> Merge(IReadOnlyDictionary<string, object>? first, IReadOnlyDictionary<string, object>? second)
    {
        // A null argument is treated as an empty dictionary.
        CaseInsensitiveDictionary<object> result = first == null ? new() : new(first);
        second = second == null ? new CaseInsensitiveDictionary<object>() : new CaseInsensitiveDictionary<object>(second);

        foreach ((string key, object? value) in second)
        {
            if (value is JObject newObject && newObject.Type == JTokenType.Object)
            {
                JObject actual = (JObject)(result.GetValueOrDefault(key) ?? new JObject());
                // Arrays from the second replace those in the first, property names match ignoring
                // case, and explicit nulls overwrite; for example {x:1,l:[1,2]} merged with
                // {l:[3]} gives {x:1,l:[3]}.
                actual.Merge(newObject, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace, PropertyNameComparison = StringComparison.OrdinalIgnoreCase, MergeNullValueHandling = MergeNullValueHandling.Merge });
                result[key] = actual;
            }
            else
            {
                result[key] = value;
            }
        }

        return result;
    }
}
