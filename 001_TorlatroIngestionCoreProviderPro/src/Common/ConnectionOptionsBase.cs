/*
 * Serializes an options object into a dictionary in which each value named in EncryptedFields, or
 * held by a property marked with SensitiveInfoAttribute, is replaced by a fixed mask; subclasses
 * may override this.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;
using Shared;

public class ConnectionOptionsBase
{
    protected const string SensitiveInformation = "*****";
    private static readonly JsonSerializer DictionarySerializer = new() { NullValueHandling = NullValueHandling.Ignore };

    public IReadOnlyCollection<string> EncryptedFields { get; set; } = [];

    public virtual IDictionary<string, object> ToDictionary()
    {
        var json = JObject.FromObject(this, DictionarySerializer);
        // The list of encrypted names is metadata, not an option value, so it is dropped from the
        // output.
        json.Remove(nameof(EncryptedFields));

        var sensitiveProperties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(prop => prop.GetCustomAttribute<SensitiveInfoAttribute>() != null)
            .Select(x => x.Name);

        foreach (var sensitivePropertyName in EncryptedFields.Concat(sensitiveProperties))
        {
            var property = json.Property(sensitivePropertyName, StringComparison.OrdinalIgnoreCase);
            // Names match case-insensitively; null values were never serialized, so a null
            // sensitive property yields no key rather than a masked one.
            if (property != null)
            {
                property.Value = SensitiveInformation;
            }
        }

        return json.ToObject<CaseInsensitiveDictionary<object>>();
    }
}
