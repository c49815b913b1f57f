/*
 * Exposes the Qlik harvest as an IJsonLiteProvider. FetchDataFromApis runs a full harvest into an
 * out folder, and TestConnection only checks the connection. Both first pass the https form of the
 * configured host to SsrfGuard.ValidateAsync and go no further if that call throws.
 */
using Microsoft.Extensions.Logging;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Logging;

namespace Torlatro.Ingestion.Core.Provider.Providers.Qlik;

/// <summary>
/// Main provider class for Qlik metadata ingestion.
/// Handles Qlik Cloud API interactions to extract spaces, apps, sheets, tables and data sets.
/// </summary>
public sealed class QlikProvider : IJsonLiteProvider
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly QlikConnectionOptions _connectionOptions;
    private readonly QlikProviderSettings _providerSettings;

    private readonly IIngestionLogger _ingestionLogger;
    private readonly IProxyHttpClientFactory _httpFactory;
    /// <summary>
    /// Optional handler handed to QlikProcessor as its EngineHandler; it is null when none is
    /// given.
    /// </summary>
    private readonly HttpMessageHandler? _handlerOverride;

    public const string Key = "core_qlik";
    public const string Version = "1.0.0";

    public QlikProvider(
        ILoggerFactory loggerFactory,
        QlikConnectionOptions connectionOptions,
        QlikProviderSettings providerSettings,
        IIngestionLogger ingestionLogger,
        IProxyHttpClientFactory httpFactory,
        HttpMessageHandler? handlerOverride = null)
    {
        _handlerOverride = handlerOverride;
        _ingestionLogger = ingestionLogger;
        _httpFactory = httpFactory;
        _connectionOptions = connectionOptions;
        _loggerFactory = loggerFactory;
        _providerSettings = providerSettings;
    }

    public async Task<IReadOnlyCollection<(string MessageType, string FilePath)>> FetchDataFromApis(string workingFolder)
    {
        await SsrfGuard.ValidateAsync("https://" + _connectionOptions.Host);
        // Files go into an out subfolder of the working folder; CreateDirectory does nothing if
        // that folder already exists.
        var outPath = Path.Combine(workingFolder, "out");
        Directory.CreateDirectory(outPath);

        // A handler registered in the services (a test's) answers the apps' engine websockets.
        QlikProcessor pipeline = new QlikProcessor(outPath, _loggerFactory, _connectionOptions, _providerSettings, _ingestionLogger, _httpFactory)
        {
            EngineHandler = _handlerOverride
        };
        // The processor's entity names and paths are returned unchanged as the message types and
        // file paths.
        return await pipeline.Process();
    }

    /// <inheritdoc />
    public async Task TestConnection(CancellationToken cancellationToken)
    {
        await SsrfGuard.ValidateAsync("https://" + _connectionOptions.Host, cancellationToken);
        // Builds a connector the same way Process does and delegates the check to its
        // TestConnection.
        QlikRestConnector connector = new QlikRestConnector(_loggerFactory, _connectionOptions, _providerSettings, string.Empty, _ingestionLogger, httpFactory: _httpFactory);
        await connector.TestConnection();
    }

    public int BatchSize => 0;
}
