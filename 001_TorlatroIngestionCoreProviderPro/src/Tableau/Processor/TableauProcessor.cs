/*
 * Turns the JSON files fetched from a Tableau site (read from the input folder) into one JSON file
 * of rows per entity kind in a freshly emptied output folder. Process is the only public entry
 * point, and its fixed order matters because each step fills shared state that later steps read.
 * Projects decide which workbooks are kept. Workbooks decide which dashboards, worksheets and
 * embedded data sources are kept. Databases, tables and columns fill lookup maps that attach
 * source-path info to data source fields. The fields and worksheets record id mappings and
 * relations that are turned into relation rows at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Entity;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Entity.Field;
using Torlatro.Ingestion.Core.Provider.Providers.Tableau.Fetcher;
using Torlatro.Ingestion.Shared.Security;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Processor;

public sealed class TableauProcessor
{
    /// <summary>
    /// Root folder holding the fetched entity subfolders, the images folder and
    /// server_site_metadata.json.
    /// </summary>
    private readonly string _inPath;
    private readonly string _outPath;

    private readonly ILogger<TableauProcessor> _logger;
    /// <summary>
    /// Each raw pattern is kept beside its compiled regex so the log message can name the pattern
    /// that matched.
    /// </summary>
    private readonly IReadOnlyList<(string Pattern, Regex Regex)> _ignoredProjectPatterns;
    private readonly ConfigMetadata _configMetadata;

    /// <summary>
    /// Ids of workbooks whose project was selected; filled while the workbook rows are serialized
    /// and read by the dashboard, worksheet, embedded data source and embedded field filters.
    /// </summary>
    private readonly HashSet<string> _scannedWorkbooks = [];
    /// <summary>
    /// Ids of every selected project, the roots and the descendants reached from them; workbooks
    /// are kept only if their project id is here.
    /// </summary>
    private readonly HashSet<string> _scannedProjects = [];
    /// <summary>
    /// Column id to owning table, set only for columns whose table survived ProcessTables; whenever
    /// a key is here, the same key is also in _tableColumnMap.
    /// </summary>
    private readonly Dictionary<string, Table> _columnTableMap = [];
    /// <summary>
    /// Database id to database, filled eagerly by ProcessDatabases and read when building a field's
    /// source-path info.
    /// </summary>
    private readonly Dictionary<string, Database> _databaseMap = [];
    private readonly Dictionary<string, TableColumn> _tableColumnMap = [];
    /// <summary>
    /// Table id to table, used by ProcessTableColumns to find each column's table, so tables must
    /// be processed first.
    /// </summary>
    private readonly Dictionary<string, Table> _tableMap = [];

    public TableauProcessor(string inPath, string outPath, ILogger<TableauProcessor> logger, IReadOnlyCollection<string> ignoredProjects)
    {
        _logger = logger;
        _inPath = inPath;
        _outPath = outPath;
        // Patterns are compiled once here, case-insensitive, so MatchesIgnorePatterns can test
        // every project name against them cheaply.
        _ignoredProjectPatterns = ignoredProjects
            .Select(pattern => (
                Pattern: pattern,
                Regex: TenantPattern.CompileGlob(pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline)))
            .ToList();

        // Creating first makes the recursive delete succeed even when the folder is missing; the
        // second create leaves an empty output folder, so files from an earlier run never remain.
        Directory.CreateDirectory(_outPath);
        Directory.Delete(_outPath, true);
        Directory.CreateDirectory(_outPath);

        // Server host, site id and site name from this file feed the server and site rows and the
        // site URL.
        var text = File.ReadAllText(Path.Combine(_inPath, "server_site_metadata.json"));
        _configMetadata = JsonConvert.DeserializeObject<ConfigMetadata>(text);
    }

    /// <summary>
    /// Converts API responses to data model written to JSON files.
    /// </summary>
    /// <returns>Entity names with the paths of their written files</returns>
    public IReadOnlyCollection<(string Folder, string FileName)> Process()
    {
        // Each entry is (entity name, written file path), one per ProcessEntity call, in the order
        // the calls run.
        List<(string, string)> entityPaths = [];
        // Collects relations from dashboards, fields and worksheets; they are only written at the
        // end, once fieldsIdMap holds every id they may refer to.
        List<Relation> relations = [];

        entityPaths.Add(ProcessEntity(ProcessUsers(), TableauEntityKey.User));

        // Databases and tables must come before the fields steps, which read _databaseMap,
        // _tableMap and _columnTableMap.
        entityPaths.Add(ProcessEntity(ProcessDatabases(), TableauEntityKey.Database));

        (var tables, var tableCols) = ProcessTables();
        entityPaths.Add(ProcessEntity(tables, TableauEntityKey.Table));
        entityPaths.Add(ProcessEntity(ProcessTableColumns(tableCols), TableauEntityKey.TableColumn));

        (var servers, var serverUuid) = ProcessServers();
        entityPaths.Add(ProcessEntity(servers, TableauEntityKey.Server));

        var site = ProcessSite(serverUuid);
        entityPaths.Add(ProcessEntity(new[] { site.ToRow() }, TableauEntityKey.Site));

        entityPaths.Add(ProcessEntity(ProcessProjects(site), TableauEntityKey.Project));

        // ProcessWorkbooks is lazy, so _scannedWorkbooks is only filled while ProcessEntity
        // serializes its rows; that has to finish before dashboards and data sources are filtered
        // by it.
        entityPaths.Add(ProcessEntity(ProcessWorkbooks(), TableauEntityKey.Workbook));
        entityPaths.Add(ProcessEntity(ProcessDashboards(relations), TableauEntityKey.Dashboard));

        // Maps raw field and worksheet ids to their UniqueId; filled by both field steps and by
        // ProcessWorksheets, then used to check worksheet field references and to rewrite relation
        // keys.
        Dictionary<string, string> fieldsIdMap = [];

        (var embeddedDataSources, var embeddedFieldsToSave) = ProcessEmbeddedDataSources();
        // The embedded-fields list in the tuple is filled only while this sequence is serialized,
        // so this call must run before ProcessEmbeddedFields reads it.
        entityPaths.Add(ProcessEntity(embeddedDataSources, TableauEntityKey.EmbeddedDataSource));

        (var embeddedDataSourceField, var embeddedDataSourceTableField, var embeddedDataSourceTable) = ProcessEmbeddedFields(relations, embeddedFieldsToSave, fieldsIdMap);
        entityPaths.Add(ProcessEntity(embeddedDataSourceField, TableauEntityKey.EmbeddedDataSourceField));
        entityPaths.Add(ProcessEntity(embeddedDataSourceTableField, TableauEntityKey.EmbeddedDatasourceTableField));
        entityPaths.Add(ProcessEntity(embeddedDataSourceTable, TableauEntityKey.EmbeddedDataSourceTable));

        (var publishedDataSources, var publishedFieldsToSave) = ProcessPublishedDataSources(site);
        // As with embedded sources, serializing here fills publishedFieldsToSave before
        // ProcessPublishFields uses it.
        entityPaths.Add(ProcessEntity(publishedDataSources, TableauEntityKey.PublishedDataSource));

        (var publishedDataSourceField, var publishedDataSourceTableField, var publishedDataSourceTable) = ProcessPublishFields(relations, publishedFieldsToSave, fieldsIdMap);
        entityPaths.Add(ProcessEntity(publishedDataSourceField, TableauEntityKey.PublishedDataSourceField));
        entityPaths.Add(ProcessEntity(publishedDataSourceTableField, TableauEntityKey.PublishedDatasourceTableField));
        entityPaths.Add(ProcessEntity(publishedDataSourceTable, TableauEntityKey.PublishedDataSourceTable));

        // Worksheets come after both field steps, because their field references count only when
        // the field id is already in fieldsIdMap.
        entityPaths.Add(ProcessEntity(ProcessWorksheets(relations, fieldsIdMap), TableauEntityKey.Worksheet));
        entityPaths.Add(ProcessEntity(ProcessRelations(relations, fieldsIdMap), TableauEntityKey.Relation));

        return entityPaths;
    }

    private IEnumerable<object[]> ProcessRelations(IEnumerable<Relation> relations,
        Dictionary<string, string> fieldsIdMap)
    {
        // Keys are rewritten through fieldsIdMap; a relation is kept only if TransformKeys reports
        // it as transformed, and any other relation is dropped without a message.
        return relations
            .Select(x => x.TransformKeys(fieldsIdMap))
            .Where(x => x.IsTransformed)
            .Select(x => x.ToRow());
    }

    private (IEnumerable<object[]>, string) ProcessServers()
    {
        // The server id comes from TableauUtils.Guidify of the host name, so the same host gives
        // the same id on every run.
        var server = new Server
        {
            Id = TableauUtils.Guidify(_configMetadata.ServerHost).ToString(),
            HostName = _configMetadata.ServerHost,
        };

        // Returns the server's UniqueId so the site row can point to its server.
        return (new[] { server.ToRow() }, server.UniqueId);
    }

    private Site ProcessSite(string serverUuid)
    {
        return new Site
        {
            Id = _configMetadata.SiteId,
            ServerUuid = serverUuid,
            Url = _configMetadata.ServerHost + $"/#/site/{_configMetadata.SiteName}/home",
            SiteName = _configMetadata.SiteName,
        };
    }

    /// <summary>
    /// Checks the patterns in order and stops at the first match, which is the only one logged.
    /// </summary>
    private bool MatchesIgnorePatterns(string projectName)
    {
        foreach ((var pattern, var regex) in _ignoredProjectPatterns)
        {
            if (regex.IsMatch(projectName))
            {
                _logger.LogInformation("Project {ProjectName} is ignored because it matches pattern '{Pattern}'", projectName, pattern);
                return true;
            }
        }
        return false;
    }

    private IEnumerable<object[]> ProcessProjects(Site site)
    {
        // Every project gets the site set on it before the selection starts, so ignored and
        // unreached projects are handled the same way as kept ones.
        var projects = EnumerateObjects(TableauEntity.Projects, ["projects", "project"])
            .Select(x => x.ToObject<Project>())
            .Select(x => { x.SetSideId(site); return x; })
            .ToList();
        // The starting set is the top-level projects, those with no parent, that no ignore pattern
        // matches.
        var selectedProjects = projects
            .Where(x => !MatchesIgnorePatterns(x.Name) && x.ParentProjectId == null)
            .Select(x => { _scannedProjects.Add(x.Id); return x; })
            .ToList();

        // Breath-first search for parent to child project dependency
        int addedProjects = 1;
        // Each pass adds every non-ignored project whose parent is already selected, and the loop
        // stops after a pass that adds nothing. With root A, child B and grandchild C listed
        // before B, the first pass adds B, the second adds C and the third adds none. Any child of
        // an ignored project is never reached, because the ignored parent is never in
        // _scannedProjects.
        while (addedProjects > 0)
        {
            addedProjects = 0;
            foreach (var project in projects)
            {
                if (MatchesIgnorePatterns(project.Name)) continue;
                if (_scannedProjects.Contains(project.Id)) continue;
                if (!_scannedProjects.Contains(project.ParentProjectId)) continue;

                addedProjects++;
                selectedProjects.Add(project);
                _scannedProjects.Add(project.Id);
            }
        }

        // Reports non-ignored projects left out because their chain of parents never reached a
        // selected root; ignored projects were already logged by the matcher.
        foreach (var project in projects)
        {
            if (!_scannedProjects.Contains(project.Id) && !MatchesIgnorePatterns(project.Name))
            {
                _logger.LogInformation("Project {CandidateName} not added, because its parent was not scanned", project.Name);
            }
        }

        return selectedProjects.Select(x => x.ToRow());
    }

    /// <summary>
    /// Reads every .json file under the subfolder, at any depth, and yields the items of the array
    /// found at arrPath. Integer steps in the path pick an array index. A missing subfolder yields
    /// nothing, and a file whose path does not lead to an array adds nothing.
    /// </summary>
    private IEnumerable<JToken> EnumerateObjects(string subdirectoryName, object[] arrPath)
    {
        string absPath = Path.Combine(_inPath, subdirectoryName);
        if (!Directory.Exists(absPath))
        {
            yield break;
        }

        var files = Directory.GetFiles(absPath, "*.json", SearchOption.AllDirectories);
        foreach (var file in files)
        {
            var obj = JObject.Parse(File.ReadAllText(file));
            var targetValue = obj.ApplyJsonPath(arrPath);
            if (targetValue is JArray array)
            {
                foreach (var item in array)
                {
                    yield return item;
                }
            }
        }
    }

    private IEnumerable<object[]> ProcessWorkbooks()
    {
        // Workbooks without a project, or whose project was not selected, are skipped. The lambda
        // records the workbook id as a side effect, so this sequence must be enumerated exactly
        // once, through ProcessEntity.
        return EnumerateObjects(TableauEntity.Workbooks, ["workbooks", "workbook"])
            .Select(x => x.ToObject<Workbook>())
            .Where(x => x.Project != null && _scannedProjects.Contains(x.Project.Id))
            .Select(x =>
            {
                _scannedWorkbooks.Add(x.Id);
                x.ImageBase64 = GetImage(x.Id);
                return x.ToRow();
            });
    }

    /// <summary>
    /// Takes the first file in the images folder named after the id with any extension, skipping
    /// files ending in .part. It returns it as an HTML img tag with a base64 data URI, or null when
    /// the id is empty or no file is found.
    /// </summary>
    private string? GetImage(string? id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        var imagePaths = Directory
            .GetFiles(Path.Combine(_inPath, "images"), $"{id}.*")
            .Where(file => !file.EndsWith(".part", StringComparison.Ordinal))
            .ToArray();

        if (imagePaths.Length < 1)
        {
            return null;
        }

        var bytes = File.ReadAllBytes(imagePaths[0]);
        var base64 = Convert.ToBase64String(bytes);

        return $"<img src=\"data:image/png;base64,{base64}\">";
    }

    private IEnumerable<object[]> ProcessWorksheets(ICollection<Relation> relations, Dictionary<string, string> fieldsIdMap)
    {
        var scannedSheetIds = new HashSet<string>();
        var goOverWorksheetFieldsFolder = false;
        // ToList makes the projection run now, so scannedSheetIds and goOverWorksheetFieldsFolder
        // are set before the paged-fields check below.
        var result = EnumerateObjects(TableauEntity.Worksheets, ["data", "sheetsConnection", "nodes"])
            .Select(x => x.ToObject<Worksheet>())
            .Where(x => _scannedWorkbooks.Contains(x.Workbook.Luid))
            .Select(x =>
            {
                // Worksheets add their own ids here, so a relation that uses a worksheet id as a
                // key can also be rewritten later.
                fieldsIdMap.TryAdd(x.Id, x.UniqueId);
                scannedSheetIds.Add(x.Id);

                // A worksheet whose field list fits in one page gets its field relations from that
                // list; otherwise the full lists are read from the WorksheetFields folder below.
                if (!x.SheetFieldInstancesConnection.PageInfo.HasNextPage)
                {
                    InitializeWorksheetFieldRelations(x.SheetFieldInstancesConnection, x.UniqueId);
                }
                else
                {
                    goOverWorksheetFieldsFolder = true;
                }

                x.ImageBase64 = GetImage(x.Luid);
                return x.ToRow();
            })
            .ToList();

        if (goOverWorksheetFieldsFolder)
        {
            // Reads only the worksheet ids kept above; relations are added for every matching
            // record in that folder, not just for the paged ones.
            EnumerateObjects(TableauEntity.WorksheetFields, ["data", "sheetsConnection", "nodes"])
                .Select(x => x.ToObject<Worksheet>())
                .Where(x => scannedSheetIds.Contains(x.Id))
                .ToList()
                .ForEach(x => InitializeWorksheetFieldRelations(x.SheetFieldInstancesConnection, x.UniqueId));
        }

        return result;

        // Adds one core_used_in relation from each used field to the worksheet, but only for
        // fields already recorded in fieldsIdMap; other references are only logged at debug level.
        void InitializeWorksheetFieldRelations(WithNodes<HasId> sheetFieldInstancesConnection, string worksheetId)
        {
            sheetFieldInstancesConnection.Nodes.ForEach(usedField =>
            {
                if (fieldsIdMap.ContainsKey(usedField.Id))
                {
                    relations.Add(
                        new Relation(
                            new RelationKey(usedField.Id, false),
                            new RelationKey(worksheetId, true),
                            "core_used_in"));
                }
                else
                {
                    _logger.LogDebug("Field {UsedFieldId} was referenced in Worksheet, but is not scanned", usedField.Id);
                }
            });
        }
    }

    private IEnumerable<object[]> ProcessDashboards(ICollection<Relation> relations)
    {
        // Only dashboards of selected workbooks are kept; every sheet on a dashboard gives a
        // core_used_in relation from the sheet id to the dashboard's UniqueId.
        return EnumerateObjects(TableauEntity.Dashboards, ["data", "dashboardsConnection", "nodes"])
            .Select(x => x.ToObject<Dashboard>())
            .Where(x => _scannedWorkbooks.Contains(x.Workbook.Luid))
            .Select(x =>
            {
                x.Sheets.ForEach(sh =>
                        relations.Add(
                            new Relation(
                                new RelationKey(sh.Id, false),
                                new RelationKey(x.UniqueId, true),
                                "core_used_in"))
                );
                x.ImageBase64 = GetImage(x.Luid);
                return x.ToRow();
            });
    }

    /// <summary>
    /// Data sources with a workbook are embedded ones. When a data source's fields fit in one page
    /// they go into fieldsToSave, and that list fills only as the returned rows are enumerated.
    /// </summary>
    private (IEnumerable<object[]>, List<EmbeddedDatasourceField>) ProcessEmbeddedDataSources()
    {
        var fieldsToSave = new List<EmbeddedDatasourceField>();
        return (
            EnumerateObjects(TableauEntity.DataSources, ["data", "datasourcesConnection", "nodes"])
                .Select(x => x.ToObject<EmbeddedDatasource>())
                .Where(x => x.Workbook != null && _scannedWorkbooks.Contains(x.Workbook.Luid))
                .Select(x =>
                {
                    // If extracting all fields
                    if (!x.FieldsConnection.PageInfo.HasNextPage)
                    {
                        fieldsToSave.AddRange(x.FieldsConnection.Nodes);
                    }

                    return x.ToRow();
                }), fieldsToSave);
    }

    /// <summary>
    /// Reads the same DataSources folder as the embedded step but keeps only entries with no
    /// workbook, and stamps each with the site's UniqueId.
    /// </summary>
    private (IEnumerable<object[]>, List<PublishedDatasourceField>) ProcessPublishedDataSources(Site site)
    {
        var fieldsToSave = new List<PublishedDatasourceField>();

        return (
            EnumerateObjects(TableauEntity.DataSources, ["data", "datasourcesConnection", "nodes"])
                .Select(x => x.ToObject<PublishedDatasource>())
                .Where(x => x.Workbook == null)
                .Select(x =>
                {
                    x.SiteId = site.UniqueId;

                    // If extracting all fields
                    if (!x.FieldsConnection.PageInfo.HasNextPage)
                    {
                        fieldsToSave.AddRange(x.FieldsConnection.Nodes);
                    }

                    return x.ToRow();
                }), fieldsToSave);
    }

    private (
        IEnumerable<object[]>,
        IEnumerable<object[]>,
        IEnumerable<object[]>
        ) ProcessEmbeddedFields(
            ICollection<Relation> relations,
            IEnumerable<EmbeddedDatasourceField> startingFields,
            Dictionary<string, string> fieldsIdMap
        )
    {
        // Index 0 in the path takes the first data source node of each fields file. The records
        // are merged with the one-page fields by Union, which drops duplicates according to the
        // field type's default equality.
        var processedFields = EnumerateObjects(TableauEntity.DatasourceFields, ["data", "datasourcesConnection", "nodes", 0, "fieldsConnection", "nodes"])
            .Select(x => x.ToObject<EmbeddedDatasourceField>())
            .Where(x => x.Datasource.Workbook != null && _scannedWorkbooks.Contains(x.Datasource.Workbook.Luid))
            .Union(startingFields)
            .Select(x =>
            {
                fieldsIdMap.TryAdd(x.Id, x.UniqueId);
                // A field built from other fields gives core_used_in relations from each source
                // field to it; upstream columns give core_hasDataSource relations from it to each
                // column.
                x.FieldsConnection?.Nodes.ForEach(otherField =>
                    relations.Add(
                        new Relation(new RelationKey(otherField.Id, false), new RelationKey(x.Id, false), "core_used_in")
                    ));
                x.UpstreamColumnsConnection?.Nodes.ForEach(otherField =>
                    relations.Add(
                        new Relation(new RelationKey(x.Id, false), new RelationKey(otherField.Id, false), "core_hasDataSource")
                    ));

                var columnId = x.TableColumnId();

                // When the field's column is known, the lookups in _tableColumnMap and
                // _databaseMap use keys set by the earlier database, table and column steps, and
                // the source-path JSON is attached to the field.
                if (columnId != null && _columnTableMap.TryGetValue(columnId, out var column))
                {
                    var tableCol = _tableColumnMap[columnId];
                    var table = _databaseMap[column.Database.Id];

                    x.AdditionalInfo = GetInfo(table, column, tableCol);
                }
                return x;
            })
            .ToList();

        // Keyed by UniqueId so that many fields from the same table and data source share one
        // table row; TryAdd keeps the first instance.
        var tables = new Dictionary<string, EmbeddedDatasourceTable>();

        // Fields whose column maps to a known table become table-field rows linked to that table's
        // UniqueId.
        var dataSourceFields = processedFields
            .Where(x => x.TableColumnId() != null && _columnTableMap.ContainsKey(x.TableColumnId()))
            .Select(x =>
            {
                var t = _columnTableMap[x.TableColumnId()];
                var et = new EmbeddedDatasourceTable(t.Id, t.Name, x.Datasource);
                tables.TryAdd(et.UniqueId, et);

                return x.ToEmbeddedDatasourceTableField(et.UniqueId).ToRow();
            })
            .ToList();

        var tablesToSave = tables.Values.Select(x => x.ToRow()).ToList();

        // The first list holds the remaining fields; its filter is the exact opposite of the one
        // above, so every processed field appears in exactly one of the two lists.
        return (
            processedFields
                .Where(x => x.TableColumnId() == null || !_columnTableMap.ContainsKey(x.TableColumnId()))
                .Select(x => x.ToRow())
                .ToList(),
            dataSourceFields,
            tablesToSave
        );
    }

    /// <summary>
    /// Does the same as ProcessEmbeddedFields for fields of data sources without a workbook, with
    /// the same relations, source-path info and split between plain fields and table fields.
    /// </summary>
    private (
        IEnumerable<object[]>,
        IEnumerable<object[]>,
        IEnumerable<object[]>
        ) ProcessPublishFields(
            ICollection<Relation> relations,
            IEnumerable<PublishedDatasourceField> startingFields,
            Dictionary<string, string> fieldsIdMap
        )
    {
        var processedFields = EnumerateObjects(TableauEntity.DatasourceFields, ["data", "datasourcesConnection", "nodes", 0, "fieldsConnection", "nodes"])
            .Select(x => x.ToObject<PublishedDatasourceField>())
            .Where(x => x.Datasource.Workbook == null)
            .Union(startingFields)
            .Select(x =>
            {
                fieldsIdMap.TryAdd(x.Id, x.UniqueId);
                x.FieldsConnection?.Nodes.ForEach(otherField =>
                    relations.Add(
                        new Relation(new RelationKey(otherField.Id, false), new RelationKey(x.Id, false), "core_used_in")
                    ));
                x.UpstreamColumnsConnection?.Nodes.ForEach(otherField =>
                    relations.Add(
                        new Relation(new RelationKey(x.Id, false), new RelationKey(otherField.Id, false), "core_hasDataSource")
                    ));

                var columnId = x.TableColumnId();

                if (columnId != null && _columnTableMap.TryGetValue(columnId, out var column))
                {
                    var tableCol = _tableColumnMap[columnId];
                    var table = _databaseMap[column.Database.Id];

                    x.AdditionalInfo = GetInfo(table, column, tableCol);
                }

                return x;
            })
            .ToList();

        var tables = new Dictionary<string, PublishedDatasourceTable>();

        var dataSourceFields = processedFields
            .Where(x => x.TableColumnId() != null && _columnTableMap.ContainsKey(x.TableColumnId()))
            .Select(x =>
            {
                var t = _columnTableMap[x.TableColumnId()];
                var et = new PublishedDatasourceTable(t.Id, t.Name, x.Datasource);
                tables.TryAdd(et.UniqueId, et);

                return x.ToPublishedDatasourceTableField(et.UniqueId).ToRow();
            })
            .ToList();

        return (processedFields
                .Where(x => x.TableColumnId() == null || !_columnTableMap.ContainsKey(x.TableColumnId()))
                .Select(x => x.ToRow())
                .ToList(), dataSourceFields, tables.Values.Select(x => x.ToRow()).ToList());
    }

    private IEnumerable<object[]> ProcessDatabases()
    {
        // ToList runs the projection now, so _databaseMap is filled when this method returns,
        // before any later step reads it.
        return EnumerateObjects(TableauEntity.Databases, ["data", "databasesConnection", "nodes"])
            .Select(x => x.ToObject<Database>())
            .Select(x =>
            {
                _databaseMap[x.Id] = x;
                return x.ToRow();
            })
            .ToList();
    }

    private (IEnumerable<object[]>, IEnumerable<TableColumn>) ProcessTables()
    {
        var tableColsToSave = new List<TableColumn>();

        // Tables with no database or an empty name are dropped and also stay out of _tableMap, so
        // their columns never get a table mapping.
        var result = EnumerateObjects(TableauEntity.Tables, ["data", "tablesConnection", "nodes"])
            .Select(x => x.ToObject<Table>())
            .Where(x => x.Database != null && !string.IsNullOrEmpty(x.Name))
            .Select(x =>
            {
                // A null ColumnsConnection gives null here, not false, so its columns are not
                // taken; only a complete single page of columns is kept.
                if (x.ColumnsConnection?.PageInfo.HasNextPage == false)
                {
                    tableColsToSave.AddRange(x.ColumnsConnection.Nodes);
                }
                _tableMap[x.Id] = x;
                return x.ToRow();
            });

        // Calling ToList here runs the lazy query, filling _tableMap and tableColsToSave before
        // the caller uses them.
        return (
            result.ToList()
            , tableColsToSave
        );
    }

    private IEnumerable<object[]> ProcessTableColumns(IEnumerable<TableColumn> initialCols)
    {
        // Columns from the TableColumns folder are merged with the one-page columns from the
        // tables. A later column with the same id replaces the earlier map entry, and every column
        // is written as a row, even when its table is unknown.
        return EnumerateObjects(TableauEntity.TableColumns, ["data", "tablesConnection", "nodes", 0, "columnsConnection", "nodes"])
            .Select(x => x.ToObject<TableColumn>())
            .Union(initialCols)
            .Select(x =>
            {
                _tableColumnMap[x.Id] = x;
                if (_tableMap.TryGetValue(x.Table.Id, out var table))
                {
                    _columnTableMap[x.Id] = table;
                }
                else
                {
                    _logger.LogInformation("Could not find table '{TableId}' for column {ColumnId}", x.Table.Id, x.Id);
                }

                return x.ToRow();
            })
            .ToList();
    }

    private IEnumerable<object[]> ProcessUsers()
    {
        return EnumerateObjects(TableauEntity.Users, ["data", "tableauUsersConnection", "nodes"])
            .Select(x => x.ToObject<User>())
            .Select(x => x.ToRow());
    }

    private (string, string) ProcessEntity(IEnumerable<object[]> rows, TableauEntityKey entity)
    {
        // The file is the entity name with a .json extension in the output folder: name X gives
        // X.json. Serializing enumerates lazy row sequences, which is what runs their side
        // effects.
        var file = Path.ChangeExtension(Path.Combine(_outPath, entity.Name), "json");
        File.WriteAllText(file, JsonConvert.SerializeObject(rows));

        return (entity.Name, file);
    }

    /// <summary>
    /// Builds the source-path JSON text for a field. The $$ raw string lets single braces stay as
    /// literal JSON, and each double-brace placeholder inserts a value as is.
    /// </summary>
    private static string GetInfo(Database database, Table table, TableColumn column)
    {
        string info = $$"""
        {
           "SourcePath": {
               "Database": "{{database.Name}}",
               "DatabaseId": "{{database.Id}}",
               "DatabaseLuid": "{{database.Luid}}",
               "Schema": "{{table.Schema}}",
               "Table": "{{table.Name}}",
               "TableId": "{{table.Id}}",
               "TableLuid": "{{table.Luid}}",
               "Column": "{{column.Name}}",
               "ColumnId": "{{column.Id}}",
               "ColumnLuid": "{{column.Luid}}"
           }
        }
        """;

        return info;
    }
}
