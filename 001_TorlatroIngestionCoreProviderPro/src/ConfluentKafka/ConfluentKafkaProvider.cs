using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Core.Provider.Providers.ConfluentKafka;

/// <summary>
/// Scans a Confluent cluster through its REST APIs (Kafka REST v3, Schema Registry, Connect,
/// ksqlDB and Flink) and writes one JSON file per entity under the working folder's "out"
/// directory.
/// </summary>
public sealed class ConfluentKafkaProvider(
    ILoggerFactory loggerFactory,
    IHttpClientFactory httpClientFactory,
    ConfluentKafkaConnectionOptions connectionOptions,
    ConfluentKafkaSettings settings) : IJsonLiteProvider
{
    public const string Key = "core_confluent_kafka";
    public const string Version = "1.0.0";

    public int BatchSize => 0;

    public async Task TestConnection(CancellationToken ct)
    {
        // A connection test writes no output, so the processor gets no output folder.
        await CreateProcessor(null).TestConnection(ct);
    }

    public async Task<IReadOnlyCollection<(string MessageType, string FilePath)>> FetchDataFromApis(string workingFolder)
    {
        var outputFolder = Path.Combine(workingFolder, "out");
        Directory.CreateDirectory(outputFolder);

        return await CreateProcessor(outputFolder).Process(CancellationToken.None);
    }

    private ConfluentKafkaProcessor CreateProcessor(string? outputFolder) =>
        new(loggerFactory.CreateLogger<ConfluentKafkaProcessor>(), httpClientFactory.CreateClient(), connectionOptions, outputFolder);
}
