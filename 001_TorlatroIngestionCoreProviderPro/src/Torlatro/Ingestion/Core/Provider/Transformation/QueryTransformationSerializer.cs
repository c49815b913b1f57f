using Torlatro.Ingestion.Core.Provider.Transformation.Functions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Transformation;

/// <summary>
/// Reads the "queryTransformations" option: each transformation is an object whose "type" names
/// its class, e.g. {"type": "replace", "source": "query.Database", "target": "__##DATABASE##__"}.
/// </summary>
public static class QueryTransformationSerializer
{
    private static readonly IReadOnlyDictionary<string, Type> Transformations =
        new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase) { ["replace"] = typeof(ReplaceFunction) };

    public static JsonSerializer Create() => JsonSerializer.Create(new JsonSerializerSettings
    {
        Converters =
        {
            new TypeConverter<IQueryTransformation>(Transformations)
        }
    });

    private sealed class TypeConverter<T>(IReadOnlyDictionary<string, Type> types) : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType) => objectType == typeof(T);

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            var json = JObject.Load(reader);
            var name = json.GetValue("type", StringComparison.OrdinalIgnoreCase)?.Value<string>();

            if (name is null || !types.TryGetValue(name, out var type))
            {
                throw new JsonSerializationException($"Unknown {typeof(T).Name} type '{name}'.");
            }

            // The concrete type is not T, so this converter does not run again for it.
            return json.ToObject(type, serializer);
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) =>
            throw new NotSupportedException();
    }
}
