/*
 * Newtonsoft converters that accept loose input. A comma- or semicolon-separated string can stand
 * in for a string collection, a blank string becomes an empty collection, and a smart enum is
 * written and read by its name rather than its number.
 */
using Torlatro.Ingestion.Shared.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Shared.Serialization;

public sealed class SeparatedStringToArrayConverter : JsonConverter<IReadOnlyCollection<string>> {
	private static readonly char[] Separators = [',', ';'];

	public override void WriteJson(JsonWriter writer, IReadOnlyCollection<string>? value, JsonSerializer serializer) {
		if (value == null) {
			if (serializer.NullValueHandling == NullValueHandling.Include) {
				writer.WriteNull();
			}

			return;
		}

		JToken.FromObject(value).WriteTo(writer);
	}

	/// <summary>
	/// Example: "a;b, ,c" splits on both separators, trims each part and drops empty ones, giving
	/// ["a","b","c"].
	/// </summary>
	public override IReadOnlyCollection<string>? ReadJson(JsonReader reader, Type objectType, IReadOnlyCollection<string>? existingValue, bool hasExistingValue, JsonSerializer serializer) {
		if (reader.TokenType == JsonToken.String) {
			string? stringValue = JToken.Load(reader).Value<string>();
			return stringValue?.Split(Separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [];
		}

		if (reader.TokenType == JsonToken.StartArray) {
			JArray array = JArray.Load(reader);
			return array.ToObject<IReadOnlyCollection<string>>();
		}

		// Any other token, such as null or a number, yields existingValue, which is null unless
		// the target already held a collection.
		return existingValue;
	}
}

public class EmptyStringToArrayConverter<T> : JsonConverter<IReadOnlyCollection<T>?> {
	/// <summary>
	/// A null token stays null, and an empty or whitespace string gives an empty collection.
	/// Everything else goes to the serializer, and a null result is replaced by an empty
	/// collection.
	/// </summary>
	public override IReadOnlyCollection<T>? ReadJson(JsonReader reader, Type objectType, IReadOnlyCollection<T>? existingValue, bool hasExistingValue, JsonSerializer serializer) {
		if (reader.TokenType == JsonToken.Null) {
			return null;
		}

		if (reader.TokenType == JsonToken.String) {
			string? stringValue = JToken.Load(reader).Value<string>();
			if (string.IsNullOrWhiteSpace(stringValue)) {
				return [];
			}
		}

		IReadOnlyCollection<T>? deserialized = serializer.Deserialize<IReadOnlyCollection<T>>(reader);
		return deserialized ?? [];
	}

	public override void WriteJson(JsonWriter writer, IReadOnlyCollection<T>? value, JsonSerializer serializer) {
		serializer.Serialize(writer, value);
	}
}

public sealed class SmartEnumJsonConverter<TEnum> : JsonConverter<TEnum> where TEnum : SmartEnum<TEnum, int> {
	public override void WriteJson(JsonWriter writer, TEnum? value, JsonSerializer serializer) {
		if (value is null) {
			writer.WriteNull();
		} else {
			writer.WriteValue(value.Name);
		}
	}

	/// <summary>
	/// An empty name reads as null rather than as an error.
	/// </summary>
	public override TEnum? ReadJson(JsonReader reader, Type objectType, TEnum? existingValue, bool hasExistingValue, JsonSerializer serializer) {
		if (reader.TokenType == JsonToken.Null) {
			return null;
		}

		string? name = reader.Value?.ToString();
		if (string.IsNullOrEmpty(name)) {
			return null;
		}

		try {
			// Matching ignores case, so "active" finds an item named "Active".
			return SmartEnum<TEnum, int>.FromName(name, true);
		} catch (ArgumentOutOfRangeException) {
			// An unknown name becomes a JsonSerializationException that quotes every valid name,
			// so the message shows the caller what is accepted.
			string validValues = string.Join(", ", SmartEnum<TEnum, int>.Items.Select(x => $"\"{x.Name}\""));
			throw new JsonSerializationException($"Invalid value \"{name}\" for {typeof(TEnum).Name}. Valid values: {validValues}");
		}
	}
}
