/*
 * Assembles the input for one ingestion run from a data source view, its queries and the run
 * record. Query order and settings are fixed in the constructor, while connection options are read
 * through from the view on each access.
 */
using Torlatro.Ingestion.Core.Model.Meta;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Query;

namespace Torlatro.Ingestion.Core.Ingestion;

public sealed class IngestionInputVm : IIngestionOperationInput
{
    private readonly IngestionDataSourceVm _ingestionDataSourceVm;
    private readonly List<IngestionQueryVm> _queries;

    public IngestionInputVm(
        IngestionDataSourceVm ingestionDataSource,
        IEnumerable<IngestionQueryVm> queries,
        IngestionRun ingestionRun)
    {
        IngestionRun = ingestionRun;
        _ingestionDataSourceVm = ingestionDataSource;
        // OrderBy is stable, so queries with equal ProcessingOrder keep their given sequence.
        _queries = queries.OrderBy(x => x.ProcessingOrder).ToList();

        // The copy is case-insensitive, so "Timeout" and "timeout" find one entry. A null source
        // gives an empty dictionary. Keys differing only in case make the constructor throw.
        Settings = new Dictionary<string, object>(
            ingestionDataSource.Settings ?? Enumerable.Empty<KeyValuePair<string, object>>(),
            StringComparer.OrdinalIgnoreCase);
        DefaultSettings = ingestionDataSource.DefaultSettings;
        Format = IngestionFormatType.FromName(ingestionDataSource.IngestionFormat);
    }

    public IngestionRun IngestionRun { get; }

    /// <summary>
    /// Pads to at least four digits: 7 becomes "0007", 12345 stays "12345".
    /// </summary>
    public string IngestionRunKey => IngestionRun.IngestionId.ToString("0000");

    public Guid DataSourceUuid => _ingestionDataSourceVm.Uuid;

    public string? ProviderKey => _ingestionDataSourceVm.ProviderKey;

    public IngestionFormatType Format { get; private set; }

    public IReadOnlyDictionary<string, object>? ConnectionOptions => _ingestionDataSourceVm.ConnectionOptions;

    public IReadOnlyDictionary<string, object>? Settings { get; }

    public IReadOnlyDictionary<string, object>? DefaultConnectionOptions => _ingestionDataSourceVm.DefaultConnectionOptions;

    public IReadOnlyDictionary<string, object>? DefaultSettings { get; }

    public IReadOnlyCollection<IngestionQueryVm> Queries => _queries;

    public string Identifier => $"{IngestionRun.IngestionId}#{_ingestionDataSourceVm.DataSourceIdentifier}";

    /// <summary>
    /// Tenant "T1" and data source "DS" give "Tenant#T1" and "DataSource#DS" joined by the
    /// platform's path separator.
    /// </summary>
    public string GetFolderPath()
    {
        var tenantFolder = "Tenant#" + _ingestionDataSourceVm.TenantIdentifier;
        var tenantDataSourceFolder = "DataSource#" + _ingestionDataSourceVm.DataSourceIdentifier;
        return Path.Combine(tenantFolder, tenantDataSourceFolder);
    }
}
