using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Sql;
using Torlatro.Ingestion.Shared.Exceptions;
using Torlatro.Ingestion.Shared.Query;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.Hive;

/// <summary>
/// Extracts the metadata of Apache Hive warehouse databases from a running HiveServer2 instance over its
/// native Thrift RPC protocol, without the Hive JDBC driver library.
/// The connection parameters and the scan settings are the constructor's <see cref="HiveConnectionOptions"/>
/// and <see cref="HiveSettings"/>; the catalog build itself is done by <see cref="HiveProcessor"/>.
/// </summary>
public sealed class HiveProvider :
    IJsonLiteQueryProvider,
    IProvideOptions
{
    public const string Key = "core_apache_hive";

    private readonly ILoggerFactory _loggerFactory;
    private readonly HiveConnectionOptions _connectionOptions;
    private readonly HiveSettings _settings;
    private IReadOnlyCollection<QueryRequest> _queries = [];

    /// <summary>
    /// Creates the provider from the bound connection options and scan settings.
    /// </summary>
    public HiveProvider(ILoggerFactory loggerFactory, HiveConnectionOptions connectionOptions, HiveSettings settings)
    {
        _loggerFactory = loggerFactory;
        _connectionOptions = connectionOptions;
        _settings = settings;
    }

    /// <summary>The option list comes from the live session.</summary>

    public IReadOnlyCollection<string> OptionSources => ["sql.databases"];

    /// <summary>
    /// Only "sql.databases" is served; any other source name is rejected before a connection is
    /// opened.
    /// </summary>
    public async Task<IReadOnlyList<ProviderOption>> GetOptions(string source, IReadOnlyDictionary<string, string> parameters, CancellationToken ct)
    {
        if (source != "sql.databases")
        {
            throw new NotFoundException($"Unknown option source '{source}'");
        }

        // Checked before connecting so a cancelled request never opens a session.
        ct.ThrowIfCancellationRequested();

        // Any failure raised after cancellation is reported as a cancellation rather than as a
        // connection error.
        try
        {
            // Each option request opens its own short-lived session, disposed when the list is
            // built.
            using var client = new HiveClient(_connectionOptions);
            await client.OpenAsync(ct);
            return BuildDatabaseOptions(await client.QueryAsync("SHOW DATABASES", ct));
        }
        catch (Exception) when (ct.IsCancellationRequested)
        {
            throw new OperationCanceledException(ct);
        }
    }

    /// <summary>The database option catalog from live <c>SHOW DATABASES</c> rows: system databases skipped.</summary>

    public static IReadOnlyList<ProviderOption> BuildDatabaseOptions(IEnumerable<IReadOnlyList<string>> rows) =>
        SqlOptionSources.ToOptions(rows.Select(row => row.Count > 0 ? row[0] : null).Where(name =>
                !string.IsNullOrEmpty(name)
                && !string.Equals(name, "sys", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(name, "information_schema", StringComparison.OrdinalIgnoreCase))
            .Select(name => SqlOptionSources.ToOption(name!)));

    /// <summary>
    /// Zero is returned as the batch size.
    /// </summary>
    public int BatchSize => 0;

    /// <inheritdoc />
    public void SetQueries(IReadOnlyCollection<QueryRequest> queries) => _queries = queries;

    public async Task TestConnection(CancellationToken cancellationToken)
    {
        // A blank or whitespace host fails fast, before any warnings are logged or a client is
        // built.
        if (string.IsNullOrWhiteSpace(_connectionOptions.Host))
        {
            throw new ArgumentException("Hive Host is required.");
        }

        // The configuration warnings are logged here as well and appended to a failed test's message.
        var configurationWarnings = LogConfigurationWarnings();

        using HiveClient client = new(_connectionOptions);

        try
        {
            await client.OpenAsync(cancellationToken);
            // A trivial metastore query forces the session through to an executing state, so a passing test
            // means the server not only accepted the transport and the credentials but will answer.
            await client.QueryAsync("SHOW DATABASES", cancellationToken);
        }
        catch (Exception ex)
        {
            // The message names host, port, transport and auth mechanism, and appends each
            // configuration warning after a space, so a misplaced setting shows up next to the
            // failure it may explain.
            throw new Exception($"Cannot connect to HiveServer2 at {_connectionOptions.Host}:{_connectionOptions.Port} "
                + $"(transport={_connectionOptions.TransportMode}, auth={_connectionOptions.AuthMechanism}): {ex.Message}"
                + string.Concat(configurationWarnings.Select(w => " " + w)), ex);
        }
    }

    /// <summary>
    /// The configuration warnings — both sides — written to the run log whenever a connection is opened
    /// (<see cref="TestConnection"/> and <see cref="FetchDataFromApis"/>); returned so
    /// <see cref="TestConnection"/> can also report them.
    /// </summary>
    ///
    /// <returns>The warnings — empty when the configuration is clean.</returns>
    private IReadOnlyList<string> LogConfigurationWarnings()
    {
        // Connection-option warnings come first, then scan-setting warnings, each in its own
        // discovery order.
        var warnings = _connectionOptions.ConfigurationWarnings().Concat(_settings.ConfigurationWarnings()).ToList();
        var logger = Microsoft.Extensions.Logging.LoggerFactoryExtensions.CreateLogger<HiveProvider>(_loggerFactory);

        foreach (var warning in warnings)
        {
            logger.LogWarning("{Warning}", warning);
        }

        return warnings;
    }

    /// <summary>
    /// Fetches the data from the server into the <c>out</c> folder: the catalog files written by
    /// <see cref="HiveProcessor"/> plus each package query's rows as one JSON array in
    /// <c>&lt;MessageType&gt;.json</c>. The queries arrive through <see cref="SetQueries"/> and run on the
    /// catalog build's connection, one JSON file per query.
    /// </summary>
    public async Task<IReadOnlyCollection<(string, string)>> FetchDataFromApis(string workingFolder)
    {
        // Every output file goes into the "out" subfolder, which is created if absent and reused
        // if present.
        var outPath = Path.Combine(workingFolder, "out");
        Directory.CreateDirectory(outPath);
        LogConfigurationWarnings();

        using HiveClient connection = new(_connectionOptions);
        // One connection is opened here and shared by the catalog build and every package query;
        // the factory passed below lets the processor open further clients of its own.
        await connection.OpenAsync();
        var logger = Microsoft.Extensions.Logging.LoggerFactoryExtensions.CreateLogger<HiveProcessor>(_loggerFactory);
        HiveProcessor processor = new(logger, outPath, connection, () => new HiveClient(_connectionOptions),
            _connectionOptions, _settings);
        // The catalog results come first, followed by one (message type, file path) pair per
        // package query, in query order.
        var results = (await processor.Process()).ToList();

        foreach (var query in PackageQueries())
        {
            // Queries run one after another on the shared connection; the first failure stops the
            // loop and the remaining queries write nothing.
            results.Add(await RunPackageQuery(connection, query, outPath, logger));
        }

        return results;
    }

    /// <summary>
    /// The package queries supplied through <see cref="SetQueries"/>: only those whose Query text actually
    /// holds HiveQL — empty placeholders are not run and produce no output file.
    /// </summary>
    private IEnumerable<QueryRequest> PackageQueries() =>
        _queries.Where(q => !string.IsNullOrWhiteSpace(q.Query));

    /// <summary>
    /// Runs one package query on the catalog build's connection and writes its rows as a JSON array — one
    /// array of column values per row.
    /// </summary>
    private static async Task<(string, string)> RunPackageQuery(HiveClient client, QueryRequest query, string outPath, ILogger logger)
    {
        List<List<string>> rows;
        try
        {
            rows = await client.QueryAsync(query.Query);
        }
        catch (Exception ex)
        {
            // The original error is wrapped with the message type, so a failing query can be
            // matched to its package entry.
            throw new InvalidOperationException(
                $"Package query for message type '{query.MessageType}' failed: {ex.Message}", ex);
        }
        // The file is named after the message type with its extension changed to .json, so a
        // message type "Tables.v1" becomes "Tables.json"; two message types that differ only in a
        // trailing extension write the same file, and the later one wins.
        var filePath = Path.ChangeExtension(Path.Combine(outPath, query.MessageType), "json");
        await using (var file = File.CreateText(filePath))
        {
            // The writer is disposed before the stream, so its buffered output is flushed before
            // the file is closed.
            JsonTextWriter writer = new(file) { Formatting = Formatting.Indented };
            using (writer)
            {
                new JsonSerializer().Serialize(writer, rows);   // rows: a JSON array of arrays.
            }
        }

        // Only the row count is logged, never the row values.
        logger.LogInformation("Package query {MessageType}: wrote {Count} row(s)", query.MessageType, rows.Count);
        return (query.MessageType, filePath);
    }
}
