/*
 * Turns the identifier strings inside delivered metadata into readable error messages instead of
 * exceptions, with an empty collection meaning the object passed.
 * MetaConfigurationValidator.Validate calls the per-object methods so each error can be charged to
 * that object's owners, while Collect runs the same checks over a whole configuration. Version
 * checks parse FieldsJson and OptionsJson with Newtonsoft's JToken model and look only at specific
 * keys.
 */
using System.Text.Json;
using Torlatro.Ingestion.Communication.Events.Model;
using Torlatro.Ingestion.Shared.Security;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Metadata;

/// <summary>
/// Validates the identifier strings carried inside delivered metadata, which arrives
/// from an external source and could carry hostile content.
///
/// These are the message type keys and abbreviations, the data source type keys, a
/// message version's fields (<c>[{"key":"request_id"}, ...]</c>) with their database
/// data types, and the relation type key in a message version's options
/// (see <see cref="MetadataIdentifier.IsLooseKey"/>).
/// </summary>
public static class MetadataIdentifierValidator
{
    /// <summary>
    /// Errors come back in a fixed order: message types, then message versions, then data source
    /// types. Data source versions and pairings are not checked here.
    /// </summary>
    public static IReadOnlyCollection<string> Collect(MetaConfiguration configuration)
    {
        var errors = new List<string>();

        foreach (var messageType in configuration.MessageTypes)
        {
            errors.AddRange(MessageTypeErrors(messageType));
        }

        foreach (var messageVersion in configuration.MessageVersions)
        {
            errors.AddRange(MessageVersionErrors(messageVersion));
        }

        foreach (var dataSourceType in configuration.DataSourceTypes)
        {
            errors.AddRange(DataSourceTypeErrors(dataSourceType));
        }

        return errors;
    }

    public static IReadOnlyCollection<string> MessageTypeErrors(MessageType messageType)
    {
        var errors = new List<string>();
        // The key and the abbreviation are checked separately, so one message type can yield two
        // errors.
        if (!MetadataIdentifier.IsLooseKey(messageType.EnumKey))
        {
            errors.Add($"message type key '{messageType.EnumKey}' is not a valid identifier");
        }

        if (!MetadataIdentifier.IsLooseKey(messageType.Abbreviation))
        {
            errors.Add($"message type '{messageType.EnumKey}' has abbreviation '{messageType.Abbreviation}' " +
                       $"which is not a valid identifier");
        }

        return errors;
    }

    public static IReadOnlyCollection<string> MessageVersionErrors(MessageVersion messageVersion)
    {
        // Uses the same "Type/Version" label as Validate, so messages from both reports line up.
        var name = messageVersion.MessageType + "/" + messageVersion.Version;

        var errors = new List<string>();
        errors.AddRange(FieldErrors(messageVersion.FieldsJson, name));
        errors.AddRange(RelationTypeKeyErrors(messageVersion.OptionsJson, name));
        return errors;
    }

    public static IReadOnlyCollection<string> DataSourceTypeErrors(DataSourceType dataSourceType) =>
        MetadataIdentifier.IsLooseKey(dataSourceType.EnumKey)
            ? Array.Empty<string>()
            : new[] { $"data source type key '{dataSourceType.EnumKey}' is not a valid identifier" };

    private static IReadOnlyCollection<string> FieldErrors(string? fieldsJson, string messageVersionName)
    {
        // Missing or blank fields mean there is nothing to check, not an error.
        if (string.IsNullOrWhiteSpace(fieldsJson))
        {
            return Array.Empty<string>();
        }

        JToken parsed;
        try
        {
            parsed = JToken.Parse(fieldsJson);
        }
        catch (Exception)
        {
            return new[] { $"message version '{messageVersionName}' has fieldsJson that is not a JSON array" };
        }

        // Well-formed JSON that is not an array, such as an object, yields no errors here. Inside
        // an array, OfType skips any element that is not an object.
        if (parsed is not JArray fields)
        {
            return Array.Empty<string>();
        }

        var errors = new List<string>();
        foreach (var field in fields.OfType<JObject>())
        {
            var keyToken = field["key"];
            // A key given as an object or array is serialized compactly so the message can show
            // it, and it is rejected whatever it contains. For example, {"key":["a"]} reports
            // field key '["a"]'.
            var key = keyToken is JContainer
                ? keyToken.ToString(Newtonsoft.Json.Formatting.None)
                : field.Value<string>("key");
            if (keyToken is JContainer || !MetadataIdentifier.IsLooseKey(key))
            {
                errors.Add($"message version '{messageVersionName}' has field key '{key}' which is not a valid identifier");
            }

            var databaseDataType = field.Value<string>("databaseDataType");
            // The SQL type is checked only when the field supplies a value for it.
            if (databaseDataType is not null && !MetadataIdentifier.IsDatabaseDataType(databaseDataType))
            {
                errors.Add($"message version '{messageVersionName}' field '{key}' has databaseDataType " +
                           $"'{databaseDataType}' which is not a valid SQL type");
            }
        }

        return errors;
    }

    private static IReadOnlyCollection<string> RelationTypeKeyErrors(string? optionsJson, string messageVersionName)
    {
        if (string.IsNullOrWhiteSpace(optionsJson))
        {
            return Array.Empty<string>();
        }

        JObject options;
        try
        {
            // JObject.Parse also throws for valid JSON that is not an object, e.g. "[1]", so that
            // case gets the not-a-JSON-object error too.
            options = JObject.Parse(optionsJson);
        }
        catch (Exception)
        {
            return new[] { $"message version '{messageVersionName}' has optionsJson that is not a JSON object" };
        }

        var keyToken = options["relationTypeKey"];
        var key = keyToken is JContainer
            ? keyToken.ToString(Newtonsoft.Json.Formatting.None)
            : options.Value<string>("relationTypeKey");
        // A relationTypeKey that is absent or set to JSON null is accepted. A key that is present
        // must not be a container and must pass IsLooseKey.
        return keyToken is not JContainer && (key is null || MetadataIdentifier.IsLooseKey(key))
            ? Array.Empty<string>()
            : new[] { $"message version '{messageVersionName}' has relationTypeKey '{key}' " +
                      $"which is not a valid identifier" };
    }
}
