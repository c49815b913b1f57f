using System.Collections;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

/// <summary>
///     Serializes enumerable properties only when the collection has at least one element.
///     The Providers API hashes these settings for change detection, so a refactor that converted
///     a null or empty collection into an empty array would change the hash and trigger
///     an incremental re-ingest wave after a code-only deploy. Keep this resolver alongside any
///     future Newtonsoft.Json property addition
/// </summary>
public class ShouldSerializeContractResolver : DefaultContractResolver
{
    /// <summary>
    /// Applied to every property the resolver creates, so a collection setting that is null or
    /// empty is left out of the JSON entirely, which keeps the settings hash unchanged.
    /// </summary>
    protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
    {
        var property = base.CreateProperty(member, memberSerialization);

        // Strings are enumerable too and are excluded here, so an empty string is still written.
        if (typeof(IEnumerable).IsAssignableFrom(property.PropertyType)
            && property.PropertyType != typeof(string))
        {
            property.ShouldSerialize = instance =>
            {
                // Without a value provider the value cannot be read, so the property is omitted
                // rather than written as an empty value.
                if (property.ValueProvider == null)
                {
                    return false;
                }

                var value = property.ValueProvider.GetValue(instance);
                if (value == null)
                {
                    return false;
                }

                // A dictionary reports its count directly, without enumerating its entries
                if (value is IDictionary dictionary)
                {
                    return dictionary.Count > 0;
                }

                if (value is not IEnumerable enumerable)
                {
                    return false;
                }

                // Only the first element is read; this decides whether the collection is empty
                // without enumerating all of it.
                var enumerator = enumerable.GetEnumerator();
                try
                {
                    return enumerator.MoveNext();
                }
                finally
                {
                    (enumerator as IDisposable)?.Dispose();
                }
            };
        }

        return property;
    }
}
