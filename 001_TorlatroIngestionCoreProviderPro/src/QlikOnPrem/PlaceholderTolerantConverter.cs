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
}
