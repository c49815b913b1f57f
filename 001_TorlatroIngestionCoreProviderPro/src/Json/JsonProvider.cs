/*
 * Streams rows out of a JSON file whose top level is an array of objects, with one file per
 * message type. FetchQuery finds the file from the folder option and the message type. It turns
 * the query text into an ordered list of field names with GetMapping. Then it reads the file token
 * by token and loads one object at a time, instead of loading the whole file. Each object becomes
 * an object array with one slot per mapped field, in query order.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Query;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Json;

public sealed partial class JsonProvider(
    ILogger<JsonProvider> logger, JsonConnectionOptions connectionOptions, JsonProviderSettings providerSettings) : IFileDataProvider
{
    public const string Key = "core_json";
    public const string Version = "1.0.0";  // Update this only when the provider logic changes!

    private readonly Regex _fieldRegex = FieldRegex();

    public Task TestConnection(CancellationToken cancellationToken)
        => Task.CompletedTask;  // can't check json file connection

    public async IAsyncEnumerable<object[]> FetchQuery(QueryRequest query)
    {
        // Because this method is an async iterator, this check and any mapping error surface on
        // the first enumeration step, not at the call.
        if (string.IsNullOrWhiteSpace(query.Query))
            throw new Exception("Query definition is empty");

        var filePath = GetFilePath(query.MessageType);
        logger.LogDebug("Reading message type {MessageType} json file {FilePath}", query.MessageType, filePath);

        // The mapping is parsed before the file is opened, so a malformed query fails without
        // touching the file.
        var jsonFields = GetMapping(query.Query);
        using var reader = new StreamReader(filePath);
        await using var jsonReader = new JsonTextReader(reader);

        if (await jsonReader.ReadAsync()
            && jsonReader.TokenType == JsonToken.StartArray)
        {
            while (await jsonReader.ReadAsync())
            {
                // Array elements that are not objects are skipped; JObject.LoadAsync consumes the
                // whole object and leaves the reader after its end.
                if (jsonReader.TokenType == JsonToken.StartObject)
                {
                    var obj = await JObject.LoadAsync(jsonReader);

                    var record = new object[jsonFields.Length];
                    for (int i = 0; i < jsonFields.Length; i++)
                        record[i] = jsonFields[i].GetValue(obj);

                    yield return record;
                }
                else if (jsonReader.TokenType == JsonToken.EndArray)
                {
                    break;
                }
            }
        }
        else
        {
            logger.LogWarning("Json file invalid format: does not contain json array");
        }

        logger.LogDebug("Successfully finished reading message type {MessageType}", query.MessageType);
    }

    private JsonField[] GetMapping(string query)
    {
        // For example, "{id}, {customer}" gives the fields id and customer, in that order; text
        // outside the braces is ignored.
        var rawFields = query.Split(',', StringSplitOptions.TrimEntries);
        var jsonFields = new JsonField[rawFields.Length];
        for (int i = 0; i < rawFields.Length; i++)
        {
            var match = _fieldRegex.Match(rawFields[i]);
            if (match.Success)
            {
                jsonFields[i] = new JsonField(match.Groups[1].Value);
            }
            else
            {
                throw new Exception($"Invalid query {query}: '{rawFields[i]}' is not in valid format");
            }
        }

        logger.LogDebug("Successfully parsed mapping {Mapping}", query);
        return jsonFields;
    }

    /// <summary>
    /// For example, messageType "orders" gives FolderPath/orders.json, and any extension the
    /// message type already carries is replaced.
    /// </summary>
    private string GetFilePath(string messageType)
        => Path.ChangeExtension(Path.Combine(connectionOptions.FolderPath, messageType), "json");

    [GeneratedRegex(@"\{([^}]+)\}")]
    private static partial Regex FieldRegex();

    private sealed class JsonField(string name)
    {
        public object? GetValue(JObject jObject)
        {
            var token = jObject[name];
            // A missing property yields null instead of failing the row.
            if (token is null)
                return null;

            return token.Type switch
            {
                JTokenType.Object or JTokenType.Array
                    => token.ToString(Formatting.None),  // Serialize nested structures to JSON string
                _ => token.ToObject<object>(),
            };
        }
    }
}
