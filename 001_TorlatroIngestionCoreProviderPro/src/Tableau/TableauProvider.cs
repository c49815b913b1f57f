/*
 * Runs one Tableau ingestion. The host is validated with SsrfGuard, raw API data is fetched into a
 * "raw" subfolder, and that folder is then processed into a "processed" subfolder. Processing
 * starts only after the fetch task completes, because it reads the files the fetch wrote.
 * TestConnection performs the same host check and then only logs in.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Fetcher;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Processor;
using Torlatro.Ingestion.Shared.Logging;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau;

/// <summary>
/// In-tree Tableau provider. <see cref="Key"/> + <see cref="Version"/> identify this provider.
/// </summary>
public sealed class TableauProvider(
    ILoggerFactory loggerFactory,
    TableauConnectionOptions connectionOptions,
    TableauProviderSettings providerSettings,
    IIngestionLogger ingestionLogger,
    IProxyHttpClientFactory httpFactory) : IJsonLiteProvider
{
    public const string Key = "core_tableau";
    public const string Version = "1.0.0";

    private readonly ILoggerFactory _loggerFactory = loggerFactory;
    private readonly TableauConnectionOptions _connectionOptions = connectionOptions;
    private readonly TableauProviderSettings _providerSettings = providerSettings;
    private readonly IIngestionLogger _ingestionLogger = ingestionLogger;

    public async Task<IReadOnlyCollection<(string MessageType, string FilePath)>> FetchDataFromApis(string workingFolder)
    {
        // Validation runs before any folder is created, so a rejected host leaves the working
        // folder untouched. This path uses no cancellation token.
        await SsrfGuard.ValidateAsync(GetHostUrl(), CancellationToken.None);
        var rawPath = Path.Combine(workingFolder, "raw");
        // CreateDirectory succeeds when the folder already exists, so reruns in the same working
        // folder do not fail here.
        Directory.CreateDirectory(rawPath);

        await FetchData(rawPath);

        var processedPath = Path.Combine(workingFolder, "processed");
        Directory.CreateDirectory(processedPath);

        // Returns the file pairs the processor produced.
        return ProcessData(rawPath, processedPath);
    }

    private Task FetchData(string outputPath)
    {
        // A new fetcher is built on every call and writes its output under outputPath.
        var dataFetcher = new TableauDataFetcher(_loggerFactory, _connectionOptions, _providerSettings, outputPath, _ingestionLogger, httpFactory);
        return dataFetcher.Fetch();
    }

    private IReadOnlyCollection<(string ResFilePath, string DwoFilePath)> ProcessData(
        string processInputPath, string processOutputPath)
    {
        // The configured IgnoredProjects list goes to the processor, so filtering happens after
        // fetching, not during it.
        var processor = new TableauProcessor(
            processInputPath, processOutputPath,
            _loggerFactory.CreateLogger<TableauProcessor>(),
            _providerSettings.IgnoredProjects);
        return processor.Process();
    }

    /// <inheritdoc cref="IProvider.TestConnection" />
    /// <remarks>
    /// Login-only probe; no Fetch, no Process.
    /// </remarks>
    public async Task TestConnection(CancellationToken cancellationToken)
    {
        await SsrfGuard.ValidateAsync(GetHostUrl(), cancellationToken);
        // The output path is empty because this fetcher is used only for Login.
        var fetcher = new TableauDataFetcher(
            _loggerFactory, _connectionOptions, _providerSettings,
            outputPath: string.Empty, _ingestionLogger, httpFactory);
        await fetcher.Login();
    }

    private string GetHostUrl()
    {
        var host = _connectionOptions.Host;
        return host.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? host : $"https://{host}";
    }

    /// <inheritdoc cref="IJsonLiteProvider.BatchSize"/>
    /// <remarks>
    /// Batching is disabled for Tableau at the provider level.
    /// </remarks>
    public int BatchSize => 0;
}
