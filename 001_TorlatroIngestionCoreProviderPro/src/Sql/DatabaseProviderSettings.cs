/*
 * Holds a SQL provider's settings as the raw JSON object, plus an optional nested settings object,
 * alongside typed values read once at deserialization. The nested converter loads the whole
 * object, keeps it for later key lookups and fills Databases, Schemas, BatchSize and
 * ConvertBooleanToNumeric through SettingsJsonConverter with fallback defaults. Get resolves
 * arbitrary keys afterwards, checking the main object before the optional one.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

[JsonConverter(typeof(SqlProviderSettingsJsonConverter))]
public record DatabaseProviderSettings : ISetting<DatabaseProviderSettings>
{
    /// <summary>
    /// Raw settings object kept so Get and GetToken can read keys that have no typed property.
    /// </summary>
    private readonly JObject _settings;
    private readonly JObject? _optionalSettings;

    public IReadOnlyCollection<string> Databases { get; init; } = Array.Empty<string>();
    public IReadOnlyCollection<string> Schemas { get; init; } = Array.Empty<string>();
    public int BatchSize { get; init; } = 10000;
    public bool ConvertBooleanToNumeric { get; init; }

    // Scalars resolve through the settings converter; arrays are returned
    // as a comma-joined string of their non-blank items.
    public string Get(string key)
    {
        // Array lookup tries the main object first; the optional object is consulted only when the
        // main one has no array under the key.
        var joined = ReadArray(_settings, key) ??
                     (_optionalSettings is not null ? ReadArray(_optionalSettings, key) : null);
        // An empty or all-blank array yields "" rather than null, so it still wins here and does
        // not fall through to the scalar lookup.
        if (joined is not null)
            return joined;
        return SettingsJsonConverter.GetValue(_settings, _optionalSettings, JTokenType.String, key, string.Empty);
    }

    private static string? ReadArray(JObject source, string key)
    {
        // Key match ignores case; a present key whose value is not an array returns null, leaving
        // the scalar path to handle it.
        if (!source.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var token)
            || token.Type != JTokenType.Array)
            return null;
        // Blank items are dropped before joining, e.g. ["a", " ", "b"] becomes "a,b".
        return string.Join(",", token.Values<string>().Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    /// <summary>
    /// The path is evaluated only against the main settings, never against the optional object.
    /// </summary>
    public JToken? GetToken(string path) => _settings.SelectToken($"$.{path}");

    public static DatabaseProviderSettings Default { get; } = new(new JObject(), null);

    public DatabaseProviderSettings(JObject settings, JObject? optionalSettings)
    {
        _settings = settings;
        _optionalSettings = optionalSettings;
    }

    private class SqlProviderSettingsJsonConverter : JsonConverter<DatabaseProviderSettings>
    {
        private const string OptionalPropertyName = "OptionalSettings";

        public override void WriteJson(JsonWriter writer, DatabaseProviderSettings? value,
            JsonSerializer serializer) =>
            throw new NotSupportedException(
                "Unnecessary because CanRead is false. The type will skip the converter.");

        public override DatabaseProviderSettings? ReadJson(JsonReader reader, Type objectType,
            DatabaseProviderSettings? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // The whole object is loaded first so the raw JObject can be stored and the typed
            // values read from it.
            var obj = JObject.Load(reader);
            var optional = SettingsJsonConverter.GetOptionalToken(obj, OptionalPropertyName);
            return new DatabaseProviderSettings(obj, optional)
            {
                BatchSize = SettingsJsonConverter.GetValue(obj, optional, JTokenType.Integer, nameof(BatchSize),
                    10000),
                ConvertBooleanToNumeric = SettingsJsonConverter.GetValue(obj, optional, JTokenType.Boolean,
                    nameof(ConvertBooleanToNumeric), false),
                Databases = SettingsJsonConverter.GetArray(obj, optional, nameof(Databases), Array.Empty<string>()),
                Schemas = SettingsJsonConverter.GetArray(obj, optional, nameof(Schemas), Array.Empty<string>()),
            };
        }

        /// <summary>
        /// With CanWrite false, Json.NET uses default serialization instead of calling WriteJson.
        /// </summary>
        public override bool CanWrite => false;
    }
}
