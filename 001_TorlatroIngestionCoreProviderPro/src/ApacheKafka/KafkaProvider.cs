/*
 * Exposes Kafka as a provider. It keeps the logger factory, connection options and settings from
 * its constructor and hands them to a new KafkaProcessor on each call. A connection test builds a
 * processor with no output folder. A fetch first creates an "out" subfolder under the working
 * folder, then returns the message type and file path pairs that the processor reports.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Core.Provider.Providers.ApacheKafka;

public sealed class KafkaProvider : IJsonLiteProvider
{
    public const string Key = "core_apache_kafka";
    public const string Version = "2.2.0";
    
    private readonly ILoggerFactory _loggerFactory;
    private readonly KafkaConnectionOptions _connectionOptions;
    private readonly KafkaSettings _settings;

    public KafkaProvider(ILoggerFactory loggerFactory, KafkaConnectionOptions connectionOptions, KafkaSettings settings)
    {
        _loggerFactory = loggerFactory;
        _connectionOptions = connectionOptions;
        _settings = settings;
    }

    public async Task TestConnection(CancellationToken ct)
    {
        var logger = _loggerFactory.CreateLogger<KafkaProcessor>();
        // With a null output folder, this processor is used only for the connection test and is
        // disposed when the method ends.
        using var processor = new KafkaProcessor(logger, null);
        await processor.TestConnection(_connectionOptions, ct);
    }

    public async Task<IReadOnlyCollection<(string MessageType, string FilePath)>> FetchDataFromApis(string workingFolder)
    {
        var outputFolder = Path.Combine(workingFolder, "out");
        Directory.CreateDirectory(outputFolder);

        var logger = _loggerFactory.CreateLogger<KafkaProcessor>();
        using var processor = new KafkaProcessor(logger, outputFolder);
        return await processor.Process(_connectionOptions, _settings);
    }

    public int BatchSize => 0;
}
