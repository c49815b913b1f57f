/*
 * Reads a semicolon-delimited CSV file chosen by the query's message type and streams its rows as
 * object arrays that hold only the columns listed in the query text. FetchQuery resolves the path
 * with GetFilePath and reads a header row if HasHeader is set. It then builds one CsvField per
 * comma-separated query entry through GetMapping and reads each row through those fields in query
 * order. An entry is either $n, a 1-based column position, or {name}, a header name; names work
 * only when HasHeader is set.
 */
using CsvHelper;
using CsvHelper.Configuration;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Query;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Core.Provider.Providers.Csv;

public sealed partial class CsvProvider :
    IFileDataProvider
{
    public const string Key = "core_csv";
    public const string Version = "1.0.0";

    private readonly ILogger<CsvProvider> _logger;
    private readonly CsvConnectionOptions _connectionOptions;
    private readonly CsvProviderSettings _providerSettings;

    /// <summary>
    /// Matches $ followed by digits (group 1) or text inside braces (group 2), so each entry is
    /// read either as a position or as a header name.
    /// </summary>
    private readonly Regex _fieldRegex = FieldRegex();

    public CsvProvider(
        ILogger<CsvProvider> logger,
        CsvConnectionOptions connectionOptions,
        CsvProviderSettings providerSettings)
    {
        _logger = logger;
        _connectionOptions = connectionOptions;
        _providerSettings = providerSettings;
    }

    public Task TestConnection(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs as an async iterator, so the checks, file opening and header read happen on the first
    /// MoveNextAsync and errors surface only when enumeration starts; the readers are disposed when
    /// enumeration ends.
    /// </summary>
    public async IAsyncEnumerable<object[]> FetchQuery(
        QueryRequest query)
    {
        if (String.IsNullOrWhiteSpace(query.Query))
        {
            throw new Exception("Query definition is empty");
        }

        var filePath = GetFilePath(query.MessageType);

        using var streamReader = new StreamReader(filePath);
        using var reader = new CsvReader(streamReader, new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            Delimiter = ";",
            IgnoreBlankLines = true,
            IgnoreReferences = true
        });

        _logger.LogDebug("Reading csv file {FilePath}", filePath);

        // Without this, HeaderRecord stays null and GetMapping rejects every {name} entry.
        if (_providerSettings.HasHeader)
        {
            await reader.ReadAsync();
            reader.ReadHeader();
        }

        // Example: query "$1, {Name}" gives two fields, so every yielded array has two entries,
        // the first column and then the Name column.
        var mapping = GetMapping(query.Query, reader.HeaderRecord);

        while (await reader.ReadAsync())
        {
            object[] array = new object[mapping.Length];

            for (var i = 0; i < mapping.Length; i++)
            {
                array[i] = mapping[i].GetValue(reader);
            }

            yield return array;
        }

        _logger.LogDebug("Successfully finished reading csv file {CsvFile}", filePath);
    }

    /// <summary>
    /// Splits on commas with trimming and maps each entry in order; the first entry that fails
    /// throws, and the message quotes the whole query.
    /// </summary>
    private CsvField[] GetMapping(
        string query, IReadOnlyCollection<string> headers = null)
    {
        var fieldDefinitions = query.Split(',', StringSplitOptions.TrimEntries);

        var mapping = new CsvField[fieldDefinitions.Length];

        for (var i = 0; i < fieldDefinitions.Length; i++)
        {
            var match = _fieldRegex.Match(fieldDefinitions[i]);
            if (match.Success)
            {
                if (match.Groups[1].Success)
                {
                    // $3 becomes zero-based index 2; $0 is rejected below, and a number too large
                    // for int throws from int.Parse.
                    var indexValue = int.Parse(match.Groups[1].Value);

                    if (indexValue == 0)
                    {
                        throw new Exception(
                            $"Invalid query '{query}': header index starts from 1");
                    }

                    mapping[i] = new CsvField(indexValue - 1);
                }
                else if (match.Groups[2].Success && headers != null && headers.Count > 0)
                {
                    var headerName = match.Groups[2].Value;

                    // The name must equal a header string exactly, including case.
                    if (!headers.Contains(headerName))
                    {
                        throw new Exception(
                            $"Invalid query '{query}': csv file does not contain header with name '{headerName}'");
                    }

                    mapping[i] = new CsvField(headerName);
                }
                else
                {
                    throw new Exception(
                        $"Invalid query '{query}': '{fieldDefinitions[i]}' field name format is not valid when has header options is not set");
                }
            }
            else
            {
                throw new Exception(
                    $"Invalid query '{query}': '{fieldDefinitions[i]}' is not a valid field name or index");
            }
        }

        _logger.LogDebug("Successfully parser mapping '{Mapping}'", query);

        return mapping;
    }

    /// <summary>
    /// Example: FolderPath "data" and message type "orders" give data/orders.csv; any extension
    /// already on the message type is replaced.
    /// </summary>
    private string GetFilePath(string messageType)
    {
        return Path.ChangeExtension(
            Path.Combine(_connectionOptions.FolderPath, messageType), "csv");
    }

    /// <summary>
    /// Holds either a header name or a zero-based index; a null name means the index is used.
    /// </summary>
    private sealed class CsvField
    {
        private readonly string _name;
        private readonly int _index;

        public CsvField(string name)
        {
            _name = name;
        }

        public CsvField(int index)
        {
            _index = index;
        }

        public string GetValue(CsvReader reader)
        {
            return _name == null ? reader.GetField(_index) : reader.GetField(_name);
        }
    }

    [GeneratedRegex(@"\$(\d+)|\{([^}]+)\}")]
    private static partial Regex FieldRegex();
}
