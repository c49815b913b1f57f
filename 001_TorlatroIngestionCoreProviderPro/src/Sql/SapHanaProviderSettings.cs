/*
 * Holds SAP HANA provider settings read from JSON through a custom converter. Each setting is
 * looked up first on the object itself and then in its nested OptionalSettings object, falling
 * back to a default. Both raw objects are kept so GetSetting can read other keys the same way.
 */
using System;
using System.Collections.Generic;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

[JsonConverter(typeof(SapHanaProviderSettings.SapHanaProviderSettingsJsonConverter))]
public class SapHanaProviderSettings : ISetting<SapHanaProviderSettings>
{
    private readonly JObject _settings;
    private readonly JObject _optionalSettings;

    /// <summary>
    /// Built with an empty object and no optional object, so every lookup returns its default.
    /// </summary>
    public static SapHanaProviderSettings Default { get; } = new(new JObject(), null);

    public SapHanaProviderSettings(JObject settings, JObject optionalSettings)
    {
        _settings = settings;
        _optionalSettings = optionalSettings;
    }

    public IReadOnlyCollection<string> Schemas { get; init; } = Array.Empty<string>();

    public int BatchSize { get; init; } = 10000;

    public bool ConvertBooleanToNumeric { get; init; } = false;

    private class SapHanaProviderSettingsJsonConverter : JsonConverter<SapHanaProviderSettings>
    {
        private const string OptionalPropertyName = "OptionalSettings";

        public override void WriteJson(JsonWriter writer, SapHanaProviderSettings value, JsonSerializer serializer)
        {
            throw new NotSupportedException("Unnecessary because CanRead is false. The type will skip the converter.");
        }

        /// <summary>
        /// Missing or wrongly typed values fall back to the optional section and then to the
        /// defaults. For example, "BatchSize": "500" is a string rather than an integer, so it
        /// yields 10000 unless OptionalSettings holds an integer.
        /// </summary>
        public override SapHanaProviderSettings ReadJson(JsonReader reader, Type objectType, SapHanaProviderSettings existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var jObject = JObject.Load(reader);
            var optional = SettingsJsonConverter.GetOptionalToken(jObject, OptionalPropertyName);

            SapHanaProviderSettings target = new(jObject, optional)
            {
                Schemas = SettingsJsonConverter.GetArray(jObject, optional, nameof(Schemas), Array.Empty<string>()),
                BatchSize = SettingsJsonConverter.GetValue(jObject, optional, JTokenType.Integer, nameof(BatchSize), 10000),
                ConvertBooleanToNumeric = SettingsJsonConverter.GetValue(jObject, optional, JTokenType.Boolean, nameof(ConvertBooleanToNumeric), false)
            };

            return target;
        }

        /// <summary>
        /// Writing is disabled, so serialization skips this converter and WriteJson is never used.
        /// </summary>
        public override bool CanWrite => false;
    }

    /// <summary>
    /// Reads any string setting by key, case-insensitively, returning an empty string when it is
    /// absent or not a string.
    /// </summary>
    public string GetSetting(string key) => SettingsJsonConverter.GetValue<string>(_settings, _optionalSettings, JTokenType.String, key, string.Empty);
}
