/*
 * Harvests Qlik metadata into JSON files, one file for each kind of entity, and returns each
 * entity name with its file path. Process drives the run in order: spaces and data connections
 * come from a REST connector, apps with their sheets and tables come from the engine websocket
 * wrapper, data sets follow, and relations are built last from the gathered apps and data sets.
 * Every step appends to one shared result list, so the list's order matches the order in which the
 * files are written. All files are written under the output folder given to the constructor.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Qlik.Entity;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Processor;
using Torlatro.Ingestion.Shared.Logging;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.Qlik;

/// <summary>
/// Main processor for Qlik data extraction and transformation
/// </summary>
public class QlikProcessor
{
    /// <summary>
    /// Folder that every entity file is written to; SaveEntity combines it with the entity name.
    /// </summary>
    private readonly string _outPath;
    private readonly ILogger _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly QlikConnectionOptions _connectionOptions;
    private readonly QlikProviderSettings _providerSettings;

    private readonly IIngestionLogger _ingestionLogger;
    private readonly IProxyHttpClientFactory _httpFactory;
    /// <summary>Answers the apps' engine websockets in place of wss://Host (a test's handler).</summary>
    internal HttpMessageHandler? EngineHandler { get; init; }
    public QlikProcessor(
        string outPath,
        ILoggerFactory loggerFactory,
        QlikConnectionOptions co,
        QlikProviderSettings qps,
        IIngestionLogger ingestionLogger,
        IProxyHttpClientFactory httpFactory)
    {
        _ingestionLogger = ingestionLogger;
        _httpFactory = httpFactory;
        _logger = loggerFactory.CreateLogger<QlikRestConnector>();
        _loggerFactory = loggerFactory;
        _connectionOptions = co;
        _providerSettings = qps;
        _outPath = outPath;
    }


    /// <summary>
    /// Flattens the apps into four files: apps, sheets, tables and table fields. Each file is
    /// written even when its list is empty, which gives a JSON array with no elements. Tables whose
    /// Fields is null add nothing to the field file.
    /// </summary>
    private void SaveApps(List<AppMetadata> appMetadatas, List<(string EntityName, string Path)> result)
    {
        List<App> apps = new();

        List<Sheet> sheets = new();

        List<QTable> tables  = new();
        
        foreach (var appMetadata in appMetadatas)
        {
            apps.Add(appMetadata.App);
            sheets.AddRange(appMetadata.Sheets);
            tables.AddRange(appMetadata.Tables);
        }
        
        
        result.Add(SaveEntity(apps.Select((x) => x.ToRow()).ToList(), QlikEntityKey.App));
        result.Add(SaveEntity(sheets.Select((x) => x.ToRow()).ToList(), QlikEntityKey.Sheet));
        result.Add(SaveEntity(tables.Select((x)=>x.ToRow()).ToList(), QlikEntityKey.Table));

        result.Add(SaveEntity(tables
            .Where((x)=>x.Fields!=null)
            .SelectMany((x)=>x.Fields!)
            .Select((x)=>x.ToRow())
            .ToList(), QlikEntityKey.TableField));


    }
    /// <summary>
    /// Reads the listed apps one at a time over a single websocket wrapper, keeping only those that
    /// ApplicationIds allows. Apps for which GetApp returns null are dropped without error. The
    /// kept apps are saved before they are returned, so their files exist even if a later step
    /// throws.
    /// </summary>
    private async Task<List<AppMetadata>> GetApps(List<Item> items, List<(string EntityName, string Path)> result)
    {
        var wsWrapper = new WebsocketWrapper(_connectionOptions, _loggerFactory, EngineHandler);
        List<AppMetadata> appMetadatas = new List<AppMetadata>();

        foreach (var item in items)
        {
            // A null or empty ApplicationIds list means every app is harvested.
            if (_providerSettings.ApplicationIds is not { Count: > 0 }
                || _providerSettings.ApplicationIds.Contains(item.ResourceId))
            {
                AppMetadata? appmeta = await wsWrapper.GetApp(item.ResourceId);
                if (appmeta != null)
                {
                    appMetadatas.Add(appmeta);
                }
            }
        }

        SaveApps(appMetadatas, result);
        return appMetadatas;
    }
    
    /// <summary>
    /// Fetches every listed data set in turn, then writes one row per data set and one row per
    /// schema field.
    /// </summary>
    private async Task<List<DataSet>> GetDatasets(List<Item> items, List<(string EntityName, string Path)> result)
    {
        QlikRestConnector qrc = new QlikRestConnector(_loggerFactory, _connectionOptions, _providerSettings, string.Empty, _ingestionLogger, httpFactory: _httpFactory);
        List<DataSet> datasets = new List<DataSet>();
        foreach (var item in items)
        {
            datasets.Add(await qrc.GetDataSet(item.ResourceId));
        }

        List<object[]> rows = new List<object[]>();
        List<object[]> dsFields = new List<object[]>();
        foreach (var ds in datasets)
        {
            rows.Add(ds.ToRow());
            foreach (var field in ds.Schema?.DataFields ?? new List<DataField>())
            {
                // Stamps the owning data set's id on the field before its row is made, so each
                // field row points back to its data set. A null Schema yields no fields.
                field.DatasetId = ds.Id;
                dsFields.Add(field.ToRow());
            }
        }

        result.Add(SaveEntity(rows, QlikEntityKey.DataSet));
        result.Add(SaveEntity(dsFields, QlikEntityKey.DataSetField));



        return datasets;

    }
    
    /// <summary>
    /// Links each data set to the connection that created it; data sets with no
    /// CreatedByConnectionId get no relation.
    /// </summary>
    private static List<Relation> GetDatasetRelations(List<DataSet> datasets)
    {
        List<Relation> result = new List<Relation>();
        foreach (var ds in datasets)
        {
            if (ds.CreatedByConnectionId != null)
            {
                result.Add(new Relation(
                    new RelationKey(ds.CreatedByConnectionId, true),
                    new RelationKey(ds.Id, true),
                    "core_qlik_creates_connection"));
            }
        }

        return result;
    }
    
    /// <summary>
    /// For each app, maps each table field name to the distinct UniqueIds that carry that name,
    /// then links every such id to each sheet that uses the name. For example, if the tables hold
    /// "Region" with ids a and b and a sheet uses "Region", two relations are added, a→sheet and
    /// b→sheet. Names a sheet uses but the app's tables lack add nothing, and the lookup never
    /// crosses apps.
    /// </summary>
    internal static List<Relation> GetSheetRelations(List<AppMetadata> appMetadata)
    {
        List<Relation> result = new List<Relation>();
        foreach (var qa in appMetadata)
        {
            var fieldIdsByName = qa.Tables
                .Where((tbl)=> tbl.Fields!=null)
                .SelectMany((tbl)=>tbl.Fields!)
                .Where((f) => f.Name!=null)
                .GroupBy((f) => f.Name!) // create groups of columns that have the same name
                .ToDictionary((g) => g.Key, // using the column Name as key
                    (g) => g.Select((f) => f.UniqueId).Distinct().ToList()); // storing distinct UniqueIds

#pragma warning disable CS8602 // Dereference of a possibly null reference.
            foreach (var sheet in qa.Sheets)
            {
                foreach (var fieldName in sheet.UsedFields())
                {
                    
                    if (fieldIdsByName.TryGetValue(fieldName, out var list))
                    {
                        foreach (var uniqueId in list)
                        {
                            result.Add(new Relation(
                                new RelationKey(uniqueId, true),
                                new RelationKey(sheet.UniqueId, true),
                                "core_qlik_used_in_sheet"));
                        }
                    }
                }
            }
#pragma warning restore CS8602 // Dereference of a possibly null reference.
        }
        return result;
    }

    /// <summary>
    /// Has DbRelationsHandler derive relations from the apps, then reads its columns and tables
    /// after GenerateRelations has run and writes them as two files. Only the relations are
    /// returned.
    /// </summary>
    private List<Relation> GetDbTableRelations(List<AppMetadata> appMetadata, List<(string EntityName, string Path)> result)
    {
        DbRelationsHandler drh = new DbRelationsHandler(_loggerFactory);
        
        List<Relation> relations = drh.GenerateRelations(appMetadata);
        List<DbTableColumn> columns = drh.GetAllDbColumns();
        List<DbTable> tables = drh.GetAllDbTables();
        result.Add(SaveEntity(columns.Select((x) => x.ToRow()).ToList(), QlikEntityKey.DbColumn));
        result.Add(SaveEntity(tables.Select((x) => x.ToRow()).ToList(), QlikEntityKey.DbTable));
        return relations;
    }
    /// <summary>
    /// The steps run in sequence and each adds its files to result in this order: Space,
    /// DataConnection, App, Sheet, Table, TableField, DataSet, DataSetField, DbColumn, DbTable, and
    /// Relation last.
    /// </summary>
    public async Task<IReadOnlyCollection<(string EntityName, string Path)>> Process()
    {
       List<(string EntityName, string Path)> result = new();

        
        // This one connector serves spaces, connections and the app and data set lists;
        // GetDatasets builds its own.
        QlikRestConnector qrc = new QlikRestConnector(_loggerFactory, _connectionOptions, _providerSettings, string.Empty, _ingestionLogger, httpFactory: _httpFactory);
        List<Space> spaces = await qrc.GetSpaces();

        result.Add(SaveEntity(spaces.Select((x) => x.ToRow()).ToList(), QlikEntityKey.Space));
        
        result.Add(SaveEntity(await GetDataConnections(qrc), QlikEntityKey.DataConnection));

        var apps = await qrc.GetAppList() ;

        var appMetadata = await GetApps(apps, result);


        var datasets = await qrc.GetDatasetList();

        var dsl = await GetDatasets(datasets, result);

        List<Relation> relations = new();
        
        relations.AddRange(GetDatasetRelations(dsl));
        
        relations.AddRange(GetSheetRelations(appMetadata));

        relations.AddRange(GetDbTableRelations(appMetadata, result));

        // Relations with the same GetUniqueKey collapse to the first one seen, so a link found
        // twice, for example by a sheet using a name twice, is written once.
        result.Add(SaveEntity(relations
            .GroupBy((x) => x.GetUniqueKey()).Select((x) => x.First())
            .Select((x) => x.TransformKeys(new Dictionary<string, string>()).ToRow())
            .ToList(), QlikEntityKey.Relation));

        
        _logger.LogInformation("Processing done");

        return result;
    }
    private static async Task<List<object[]>> GetDataConnections(QlikRestConnector qiq)
    {

        return (await qiq.GetDataConnections()).Select((x)=>x.ToRow()).ToList();
    }

    /// <summary>
    /// Writes the rows as a JSON array to a file named after the entity with a .json extension,
    /// then returns the name and path. An entity named "app" lands at out/app.json, and any
    /// existing file there is overwritten.
    /// </summary>
    private (string EntityName, string Path) SaveEntity(List<object[]> rows, QlikEntityKey entity)
    {
        var filePath = Path.ChangeExtension(Path.Combine(_outPath, entity.Name), "json");
        File.WriteAllText(filePath, JsonConvert.SerializeObject(rows));
        return (entity.Name, filePath);
    }

}
