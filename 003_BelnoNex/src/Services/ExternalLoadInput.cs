/*
 * Adapts an ExternalLoadConfiguration into an ingestion operation input. The constructor copies
 * the queries and settings once, while the uuid, provider key and connection are read from the
 * configuration on every access.
 */
namespace BelnoNex.Services;

using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Query;

internal class ExternalLoadInput : IIngestionOperationInput
{
    public ExternalLoadInput(ExternalLoadConfiguration externalLoadConfiguration, IngestionFormatType format, string ingestionRunIdentifier)
    {
        LoadConfiguration = externalLoadConfiguration;
        Format = format;
        IngestionRunKey = ingestionRunIdentifier;
        // Each message type becomes a query whose ProcessingOrder is its list position, so the
        // second entry gets 1. Missing options fall back to the shared empty options, and a null
        // MessageTypes gives an empty array.
        Queries = LoadConfiguration.MessageTypes?.Select((x, i) => new IngestionQueryVm
        {
            MessageType = x.Key,
            Query = x.Query,
            ProcessingOrder = i,
            Options = x.Options ?? IngestionQueryVm.EmptyOptions
        })?.ToArray() ?? [];
        // The copy ignores case, so "Timeout" and "timeout" find the same value. Null settings
        // give an empty dictionary.
        Settings = new Dictionary<string, object?>(LoadConfiguration.DataSource.Settings ?? Enumerable.Empty<KeyValuePair<string, object?>>(), StringComparer.OrdinalIgnoreCase);
    }

    public ExternalLoadConfiguration LoadConfiguration { get; }
    public Guid? DataSourceUuid => LoadConfiguration.DataSource.Uuid;
    public string IngestionRunKey { get; }
    public string ProviderKey => LoadConfiguration.DataSource.ProviderKey;
    public IngestionFormatType Format { get; }
    public IReadOnlyDictionary<string, object?> ConnectionOptions => LoadConfiguration.DataSource.Connection;
    public IReadOnlyDictionary<string, object?> Settings { get; }
    public IReadOnlyDictionary<string, object?>? DefaultConnectionOptions { get; }
    public IReadOnlyDictionary<string, object?>? DefaultSettings { get; }
    public IReadOnlyCollection<IngestionQueryVm> Queries { get; set; }
    /// <summary>
    /// A null Uuid prints as nothing, so run "r1" with provider "p" gives "r1#p#".
    /// </summary>
    public string Identifier => $"{IngestionRunKey}#{LoadConfiguration.DataSource.ProviderKey}#{LoadConfiguration.DataSource.Uuid}";

    public string GetFolderPath()
    {
        var lastFolder = $"Provider#{LoadConfiguration.DataSource.ProviderKey}#DataSource#{LoadConfiguration.DataSource.Uuid}";
        // An empty first segment makes Path.Combine return lastFolder unchanged.
        return Path.Combine("", lastFolder);
    }
}
