/*
 * Streams rows from an XML file chosen by message type. FetchQuery first turns the query into an
 * ordered list of {name} fields, then reads the file forward-only. Each <item> element's child
 * element texts are gathered into a dictionary by element name and projected in query order as one
 * row. TestConnection returns at once without touching the folder.
 */
using System.Text.RegularExpressions;
using System.Xml;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared;
using Torlatro.Ingestion.Shared.Query;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Core.Provider.Providers.Xml;

public sealed partial class XmlProvider : IFileDataProvider
{
    public const string Key = "core_xml";
    public const string Version = "1.0.0";

    private readonly ILogger<XmlProvider> _logger;
    private readonly XmlConnectionOptions _connectionOptions;
    private readonly XmlProviderSettings _providerSettings;
    private readonly Regex _fieldRegex = FieldRegex();

    public XmlProvider(ILogger<XmlProvider> logger, XmlConnectionOptions connectionOptions, XmlProviderSettings providerSettings)
    {
        _logger = logger;
        _connectionOptions = connectionOptions;
        _providerSettings = providerSettings;
    }

    public Task TestConnection(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public async IAsyncEnumerable<object[]> FetchQuery(QueryRequest query)
    {
        if (string.IsNullOrWhiteSpace(query.Query))
        {
            throw new Exception("Query definition is empty");
        }

        var filePath = GetFilePath(query.MessageType);
        _logger.LogDebug("Reading message type {MessageType} xml file {FilePath}", query.MessageType, filePath);
        // The mapping is parsed before the file is opened, so a malformed query fails before any
        // file is read.
        var fields = GetMapping(query.Query);

        // Streamed, so a large file is never held in memory whole. CloseInput
        // so a reader abandoned mid-way still releases the file. Whitespace is
        // ignored because only the text inside the elements of an <item>
        // carries meaning.
        using var reader = XmlReader.Create(filePath, new XmlReaderSettings
        {
            Async = true,
            CloseInput = true,
            IgnoreWhitespace = true
        });

        while (await reader.ReadAsync())
        {
            // Only elements whose name is exactly "item" start a row; every other node is skipped.
            if (reader.NodeType != XmlNodeType.Element || reader.Name != "item")
            {
                continue;
            }

            var item = new CaseInsensitiveDictionary<string>();

            using var itemReader = reader.ReadSubtree();
            // The first read lands on the <item> element itself.
            await itemReader.ReadAsync();
            while (await itemReader.ReadAsync())
            {
                // Reading an element's content already moves to the next node,
                // so consecutive elements are taken without another read.
                while (itemReader.NodeType == XmlNodeType.Element)
                {
                    var propertyName = itemReader.Name;
                    item[propertyName] = await itemReader.ReadElementContentAsStringAsync();
                }
            }

            // There is one value per mapped field, in query order. A field with no matching child
            // element gives null. For example, the query "{id}, {name}" with
            // <item><id>7</id></item> yields ["7", null].
            var values = new object[fields.Length];
            for (var i = 0; i < fields.Length; i++)
            {
                values[i] = fields[i].GetValue(item);
            }

            yield return values;
        }

        _logger.LogDebug("Successfully finished reading message type {MessageType}", query.MessageType);
    }

    private XmlField[] GetMapping(string query)
    {
        // Each comma-separated statement is trimmed and must contain a braced name. The regex is
        // not anchored, so "x{id}y" maps to id, and only the first braced group in a statement
        // counts.
        var statements = query.Split(',', StringSplitOptions.TrimEntries);
        var fields = new XmlField[statements.Length];
        for (var i = 0; i < statements.Length; i++)
        {
            var statement = statements[i];
            var match = _fieldRegex.Match(statement);
            if (match.Success)
            {
                fields[i] = new XmlField(match.Groups[1].Value);
            }
            else
            {
                // A statement without braces, such as a bare "id", rejects the whole query.
                throw new Exception($"Invalid query {query}: '{statement}' is not in valid format");
            }
        }

        _logger.LogDebug("Successfully parsed mapping {Mapping}", query);
        return fields;
    }

    /// <summary>
    /// The message type names the file inside FolderPath, with its extension forced to xml. For
    /// example, "/data" and "orders.csv" give "/data/orders.xml".
    /// </summary>
    private string GetFilePath(string messageType) => Path.ChangeExtension(Path.Combine(_connectionOptions.FolderPath, messageType), "xml");

    private sealed class XmlField
    {
        private readonly string _name;

        public XmlField(string name)
        {
            _name = name;
        }

        /// <summary>
        /// GetValueOrDefault returns null when the item had no element of this name.
        /// </summary>
        public object? GetValue(IReadOnlyDictionary<string, string> fields) => fields.GetValueOrDefault(_name);
    }

    [GeneratedRegex(@"\{([^}]+)\}")]
    private static partial Regex FieldRegex();
}
