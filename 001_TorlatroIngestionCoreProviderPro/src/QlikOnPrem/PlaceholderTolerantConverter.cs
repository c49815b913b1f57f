using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>
/// Tolerant converter for value types where Engine may emit a placeholder instead of the real value.
/// Writing emits the value unchanged.
/// </summary>
public sealed partial class PlaceholderTolerantConverter<T> : JsonConverter<T> where T : struct
{
    /// <summary>
    /// Writing is symmetric: the value is serialized as itself, with no placeholder ever emitted.
    /// </summary>
    public override void WriteJson(JsonWriter writer, T value, JsonSerializer serializer) =>
        JToken.FromObject(value).WriteTo(writer);

    /// <summary>
    /// A value that reads as T binds; anything else - a placeholder label, an empty string, null - keeps the value
    /// the property already holds.
    /// </summary>
    public override T ReadJson(JsonReader reader, Type objectType, T existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        var token = JToken.Load(reader);
        try
        {
            return token.Type is JTokenType.Null or JTokenType.Undefined ? existingValue : token.ToObject<T>();
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or ArgumentException or JsonException or OverflowException)
        {
            return existingValue;
        }
    }
}
