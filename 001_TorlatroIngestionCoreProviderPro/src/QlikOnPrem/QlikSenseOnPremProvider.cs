/*
 * Exposes the Qlik Sense on-prem source as an IJsonLiteProvider. Both entry points check the QRS
 * base URL with SsrfGuard before any network call. FetchDataFromApis creates an "out" folder under
 * the working folder and hands the work to QlikSenseOnPremProcessor, returning its message-type
 * and file-path pairs. TestConnection only asks a QRS client to test the connection.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;
using Torlatro.Ingestion.Shared.Logging;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem
{
    /// <summary>
    /// When handlerOverride is supplied, the processor's QRS and engine REST clients send their
    /// requests through it. When it is null, the processor keeps its own defaults.
    /// </summary>
    public sealed class QlikSenseOnPremProvider(
        ILoggerFactory loggerFactory,
        QlikSenseOnPremConnectionOptions connectionOptions,
        QlikSenseOnPremSettings settings,
        IIngestionLogger? ingestionLogger = null,
        HttpMessageHandler? handlerOverride = null) : IJsonLiteProvider
    {
        public const string Key = "core_qlik_sense_enterprise";
        public const string Version = "1.0.0";

        private readonly ILoggerFactory _loggerFactory = loggerFactory;
        private readonly QlikSenseOnPremConnectionOptions _connectionOptions = connectionOptions;
        private readonly QlikSenseOnPremSettings _settings = settings;
        /// <summary>
        /// A null logger becomes an EmptyIngestionLogger, so later code never has to check for
        /// null.
        /// </summary>
        private readonly IIngestionLogger _ingestionLogger = ingestionLogger ?? new EmptyIngestionLogger();

        public async Task<IReadOnlyCollection<(string MessageType, string FilePath)>> FetchDataFromApis(string workingFolder)
        {
            // Validation comes first, so a rejected host leaves no folder behind.
            await SsrfGuard.ValidateAsync(GetQrsBaseUrl());

            var outFolder = Path.Combine(workingFolder, "out");
            Directory.CreateDirectory(outFolder);

            // A handler registered in the services (a test's) answers the QRS and engine REST calls.
            var processor = new QlikSenseOnPremProcessor(outFolder, _loggerFactory, _connectionOptions, _settings, _ingestionLogger)
            {
                QrsConnector = handlerOverride is null ? null : () => new QrsRestClient(_loggerFactory, _connectionOptions, handlerOverride),
                EngineRest = handlerOverride is null ? null : new QlikEngineRestClient(_connectionOptions, handlerOverride)
            };

            return await processor.Process();
        }

        public async Task TestConnection(CancellationToken cancellationToken)
        {
            await SsrfGuard.ValidateAsync(GetQrsBaseUrl(), cancellationToken);

            // No handler override is used here, so the test always goes through the default HTTP
            // stack.
            using var qrs = new QrsRestClient(_loggerFactory, _connectionOptions);

            await qrs.TestConnection(cancellationToken);
        }

        private string GetQrsBaseUrl()
        {
            var host = _connectionOptions.Host.TrimEnd('/');

            if (!host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return $"https://{host}:{_connectionOptions.QrsPort}";
            }
            return $"{host}:{_connectionOptions.QrsPort}";
        }


        public int BatchSize => 0;
    }
}
