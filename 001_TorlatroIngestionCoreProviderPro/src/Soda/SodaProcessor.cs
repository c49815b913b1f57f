/*
 * Reads a Soda Cloud organisation through SodaApiClient and turns it into instance, datasource,
 * dataset, column, check, check-run and relation rows, then writes one file per entity kind.
 * Process copies the effective settings into fields and then runs ScanCloud, Validate and Write in
 * that order. ScanCloud fills the row lists, the relation set and the unresolved counters, which
 * Validate inspects and Write serialises; none of them is cleared between calls. The scan fetches
 * everything first, stops with SodaScanException wherever the result would be an empty or partial
 * snapshot, and only then builds rows parent before child, so each ParentKey names a key created
 * earlier.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Logging;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Soda.Entity;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Soda;
using static Torlatro.Ingestion.Core.Provider.Providers.Soda.SodaValues;

/// <summary>
/// Walks Soda Cloud and writes one JSON batch file per entity kind.
///
/// Datasources, datasets, columns and checks are sorted with ordinal comparison, so a rerun over the
/// same data writes the same files.
/// </summary>
internal sealed class SodaProcessor
{
    /// <summary>
    /// Clock used only to compute the check-history cutoff in ScanCloud; it can be replaced at
    /// construction so the cutoff is predictable.
    /// </summary>
    internal Func<DateTimeOffset> UtcNow { get; init; } = () => DateTimeOffset.UtcNow;

    /// <summary>
    /// Tag attached to the summary line sent to the ingestion log.
    /// </summary>
    private const string LogTag = "Soda";

    private readonly SodaApiClient _client;
    private readonly SodaConnectionOptions _options;
    private readonly SodaSettings _settings;
    /// <summary>
    /// Directory that Write creates if needed and fills with one JSON file per entity kind.
    /// </summary>
    private readonly string _outPath;
    private readonly ILogger _logger;
    /// <summary>
    /// Receives only the end-of-scan summary line; a failure to write it is logged as a warning,
    /// never rethrown.
    /// </summary>
    private readonly IIngestionLogger _ingestionLogger;

    /// <summary>
    /// Set by Process from the settings; when true, the empty-catalog, no-checks and
    /// silent-datasource stops become warnings and the scan goes on.
    /// </summary>
    private bool _allowEmptyCatalog;
    /// <summary>
    /// Datasource names to scan, matched case-insensitively against the listed datasources; null
    /// means no name filter.
    /// </summary>
    private IReadOnlyList<string>? _datasourceFilter;
    /// <summary>
    /// Optional regex over datasource names; its hits are added to the named datasources, and null
    /// means no pattern.
    /// </summary>
    private Regex? _datasourcePattern;

    // ---- the collections written to the batch files ----
    private readonly List<SodaInstance> _instances = new();
    private readonly List<SodaDatasource> _datasources = new();
    private readonly List<SodaDataset> _datasets = new();
    private readonly List<SodaColumn> _columns = new();
    private readonly List<SodaCheck> _checks = new();
    private readonly List<SodaCheckRun> _checkRuns = new();
    private readonly List<SodaRelation> _relations = new();
    /// <summary>
    /// Remembers every (from, to) pair already related, so Relate adds each relation once and keeps
    /// the order of first use.
    /// </summary>
    private readonly HashSet<(string, string)> _relationSet = new();
    /// <summary>
    /// Counts, per reason, the references a check makes that could not be linked to a row; reported
    /// in the summary line.
    /// </summary>
    private readonly Dictionary<string, int> _unresolved = new(StringComparer.Ordinal);

    /// <summary>
    /// Slices that StatusPie always emits first and in this order, even with a zero count.
    /// </summary>
    private static readonly string[] StatusOrder = ["pass", "warn", "fail"];
    /// <summary>
    /// Severity used by WorstStatus; statuses outside these three never win.
    /// </summary>
    private static readonly Dictionary<string, int> StatusRank = new()
    {
        ["pass"] = 1,
        ["warn"] = 2,
        ["fail"] = 3
    };

    /// <summary>
    /// Stores its dependencies only; all network and file work waits for Process.
    /// </summary>
    public SodaProcessor(
        SodaApiClient client,
        SodaConnectionOptions options,
        SodaSettings settings,
        string outPath,
        ILogger logger,
        IIngestionLogger ingestionLogger)
    {
        _client = client;
        _options = options;
        _settings = settings;
        _outPath = outPath;
        _logger = logger;
        _ingestionLogger = ingestionLogger;
    }

    /// <summary>
    /// Returns one (kind name, file path) pair for each file written.
    /// </summary>
    public async Task<IReadOnlyCollection<(string, string)>> Process(CancellationToken ct)
    {
        var scanColumns = _settings.EffectiveScanColumns;
        var includeMigrated = _settings.EffectiveIncludeMigratedDatasets;
        // Kept as the literal text "true" or "false" because it is sent as a query value and later
        // compared as text in GuardAgainstEmptySnapshot.
        var includeMonitors = _settings.EffectiveIncludeMonitors ? "true" : "false";
        var runObjects = _settings.EffectiveRunObjects;
        var historyDays = _settings.EffectiveHistoryDays;
        // These three fields must be set before ScanCloud, because ScanCloud and
        // GuardAgainstEmptySnapshot read them.
        _allowEmptyCatalog = _settings.EffectiveAllowEmptyCatalog;
        _datasourceFilter = _settings.EffectiveDatasources;
        _datasourcePattern = _settings.EffectiveDatasourcePattern;

        await ScanCloud(scanColumns, includeMigrated, includeMonitors, runObjects, historyDays, ct);
        // Validate only logs; it never stops the write.
        Validate();
        return Write();
    }

    // ============================================================ keys

    private static string KInstance(string inst) => FitKey($"inst|{inst}")!;

    /// <summary>
    /// Every key embeds the instance name, so changing the configured instance name changes every
    /// key written.
    /// </summary>
    private static string KDatasource(string inst, string ds) => FitKey($"dsrc|{inst}|{ds}")!;

    /// <summary>
    /// For instance "prod", datasource "warehouse" and tail "public/orders", the text passed to
    /// FitKey is "dset|prod|warehouse|public/orders".
    /// </summary>
    private static string KDataset(string inst, string ds, string dataset) => FitKey($"dset|{inst}|{ds}|{dataset}")!;

    /// <summary>
    /// Drops the first five characters of the dataset key ("dset|") and reuses the rest, so
    /// "dset|prod|warehouse|public/orders" with column "email" gives
    /// "col|prod|warehouse|public/orders|email"; the dataset key must be at least five characters
    /// long.
    /// </summary>
    private static string KColumn(string datasetKey, string column) => FitKey($"col|{datasetKey["dset|".Length..]}|{column}")!;

    /// <summary>
    /// Keyed by the check id and not by dataset, so a check attached to several datasets yields a
    /// single row.
    /// </summary>
    private static string KCheck(string inst, string identity) => FitKey($"chk|{inst}|{identity}")!;

    /// <summary>
    /// Keyed by the result id; results without one all get "None" as their id part.
    /// </summary>
    private static string KRun(string inst, string resultId) => FitKey($"run|{inst}|{resultId}")!;

    // ============================================================ scan

    private async Task ScanCloud(
        string scanColumns,
        bool includeMigrated,
        string includeMonitors,
        bool runObjects,
        int historyDays,
        CancellationToken ct)
    {
        // Strips the scheme so the bare host can serve as the fallback instance name and display
        // name.
        var baseUrl = _client.BaseUrl.Replace("https://", "").Replace("http://", "");
        var configuredName = _options.EffectiveInstanceName;
        // The configured name wins; otherwise the host, which makes keys change if the base URL
        // changes.
        var instanceName = configuredName ?? baseUrl;
        var instanceKey = KInstance(instanceName);

        // The login answer is used only for organisationName in the display name; a non-object
        // answer becomes an empty object.
        var login = await _client.GetAsync("/api/v1/test-login", null, ct) as JObject ?? new JObject();

        var allDatasources = await _client.GetPagedAsync("/api/v1/datasources", null, 100, null, ct);
        var datasources = allDatasources;
        var allDatasets = new List<JObject>();
        // Stays null when no filter is configured, which later means every fetched check is kept.
        Func<JObject, bool>? checkInScope = null;
        // Accumulates filter details that are prefixed to both log summaries.
        var scopeText = "";
        if (_datasourceFilter is not null || _datasourcePattern is not null)
        {
            // Throws when a named datasource or the pattern matches nothing, so an empty scope
            // never reaches the dataset fetch.
            var (fetch, explicitNames) = ResolveDatasourceFilter(_datasourceFilter, _datasourcePattern, datasources);
            // Case-insensitive so that the listed datasource rows match the resolved names
            // whatever their case.
            var scope = new HashSet<string>(fetch, StringComparer.OrdinalIgnoreCase);
            scopeText = $"datasource filter {string.Join(", ", fetch)} ({fetch.Count} of {datasources.Count} datasources); ";
            datasources = datasources.Where(x => scope.Contains(AsText(x["name"]) ?? "")).ToList();

            // Datasets are fetched one datasource at a time. A dataset whose own datasource differs from
            // the one asked for means the API filter did not apply; the scan stops rather than drop it.
            var perDs = new List<(string, int)>();
            // A dataset returned by two of the per-datasource requests is added only once, keyed
            // by its id.
            var seenDatasetIds = new HashSet<string>(StringComparer.Ordinal);
            var mismatched = new List<string>();
            foreach (var datasourceName in fetch)
            {
                // One paged request per resolved datasource, 1000 rows per page.
                var fetched = await _client.GetPagedAsync("/api/v1/datasets",
                    new[] { new KeyValuePair<string, string>("datasourceName", datasourceName) }, 1000, null, ct);
                var kept = 0;
                foreach (var dataset in fetched)
                {
                    // Compares case-insensitively with the name the dataset derives for itself,
                    // the same rule DatasetDatasource applies.
                    if (!string.Equals(DatasetDatasource(dataset), datasourceName, StringComparison.OrdinalIgnoreCase))
                    {
                        mismatched.Add($"{AsText(Or(dataset["datasetQualifiedName"], dataset["id"]))} " +
                            $"(asked {datasourceName}, derived {DatasetDatasource(dataset)})");
                        continue;
                    }
                    kept++;
                    // kept counts every matching dataset, including one already added under
                    // another datasource.
                    if (seenDatasetIds.Add(AsText(dataset["id"]) ?? "")) allDatasets.Add(dataset);
                }
                perDs.Add((datasourceName, kept));
            }
            scopeText = scopeText + "datasets per datasource " + string.Join(", ", perDs.Select(p => $"{p.Item1} {p.Item2}")) + "; ";
            if (mismatched.Count > 0)
                throw new SodaScanException(
                    $"datasources filter: /datasets?datasourceName= returned {mismatched.Count} dataset(s) of another " +
                    $"datasource, e.g. {string.Join("; ", mismatched.Take(5))}. Refusing to drop them silently: the " +
                    $"API filter or the dataset's datasource name changed, and a dropped dataset would be deleted on a diff run.");

            // Only explicitly named datasources can be silent; a datasource reached only through
            // the pattern may hold no datasets without stopping the scan.
            var silent = perDs.Where(p => p.Item2 == 0 && explicitNames.Contains(p.Item1))
                .Select(p => p.Item1).ToList();
            if (silent.Count > 0 && !_allowEmptyCatalog)
                throw new SodaScanException(
                    $"datasources: Soda Cloud listed no datasets for {string.Join(", ", silent)} " +
                    $"({string.Join(", ", perDs.Select(p => $"{p.Item1} {p.Item2}"))}). Refusing to write a snapshot " +
                    $"without them: on a diff data source it deletes everything ingested before from those datasources. " +
                    $"Check the key's View permission on them, remove them from datasources, or set allowEmptyCatalog in " +
                    $"Optional Settings.");
            if (silent.Count > 0)
                _logger.LogWarning("Soda: no datasets listed for {Datasources}; allowEmptyCatalog is set", string.Join(", ", silent));

            // Missing ids enter this set as "", which is why the scope test below looks missing
            // values up as "\0" instead, so a check without an id never matches a dataset without
            // one.
            var keptIds = allDatasets.Select(d => AsText(d["id"]) ?? "").ToHashSet(StringComparer.Ordinal);
            var keptDqns = allDatasets.Select(d => Str(d["datasetQualifiedName"])).Where(x => x.Length > 0).ToHashSet(StringComparer.Ordinal);
            // A check is in scope when any one of its attached datasets matches a kept dataset by
            // id or by qualified name.
            checkInScope = c => SodaValues.List(c["datasets"]).Any(ds => keptIds.Contains(AsText(Get(ds, "id")) ?? "\0") ||
                                                                keptDqns.Contains(AsText(Get(ds, "qualifiedName")) ?? "\0"));
        }
        else
        {
            // Without a filter all datasets come from one paged listing.
            allDatasets = await _client.GetPagedAsync("/api/v1/datasets", null, 1000, null, ct);
        }
        var contracts = await _client.GetPagedAsync("/api/v1/contracts", null, 100, null, ct);
        // Monitors are included or left out by the API through the includeMonitors query value.
        var allChecks = await _client.GetPagedAsync("/api/v1/checks",
            new[] { new KeyValuePair<string, string>("includeMonitors", includeMonitors) }, 100, null, ct);

        var checks = allChecks;
        if (checkInScope is not null)
        {
            var n = checks.Count;
            // Checks are narrowed after fetching, since the checks listing is not requested per
            // datasource.
            checks = checks.Where(checkInScope).ToList();
            scopeText = scopeText + $"{checks.Count} of {n} checks in scope; ";
        }
        _logger.LogInformation(
            "Soda: {Filter}fetched {Datasources} datasources, {Datasets} datasets, {Contracts} contracts, {Checks} checks (includeMonitors={IncludeMonitors})",
            scopeText, datasources.Count, allDatasets.Count, contracts.Count, checks.Count, includeMonitors);
        // Runs before any row is built, so a stop here leaves no partial output.
        await GuardAgainstEmptySnapshot(allDatasets, checks, includeMonitors, checkInScope, ct);

        var datasets = new List<JObject>();
        var migratedSkipped = 0;
        foreach (var dataset in allDatasets)
        {
            // Migrated datasets are dropped only here; the guard above already counted them among
            // the listed datasets.
            if (Truthy(dataset["migratedToDatasetId"]) && !includeMigrated) { migratedSkipped++; continue; }
            datasets.Add(dataset);
        }

        var contractsById = new Dictionary<string, JObject>(StringComparer.Ordinal);
        foreach (var contract in contracts)
        {
            // Contracts without a dataset id are ignored; when two contracts name the same
            // dataset, the later one in the list wins.
            if (Truthy(contract["datasetId"])) contractsById[AsText(contract["datasetId"])!] = contract;
        }

        // Dataset id to status to count, for example {"d1": {"fail": 2, "none": 1}}; a check
        // without status counts as "none".
        var agg = new Dictionary<string, Dictionary<string, long>>(StringComparer.Ordinal);
        var histDates = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Keyed by the check's first attached dataset id and its column; only that first dataset
        // gets the column status.
        var checkColumns = new Dictionary<(string, string), List<string>>();
        // Definitions are parsed once here and looked up again by check id in the row-building
        // loop.
        var defById = new Dictionary<string, SodaDefinition>(StringComparer.Ordinal);

        foreach (var check in checks)
        {
            var def = SodaDefinitionParser.Parse(Str(check["definition"]));
            defById[CheckId(check)] = def;
            var status = Str(check["evaluationStatus"]);
            foreach (var dataset in SodaValues.List(check["datasets"]))
            {
                var datasetId = AsText(Get(dataset, "id")) ?? "";
                // A check attached to two datasets counts once for each of them.
                Count(agg, datasetId, string.IsNullOrEmpty(status) ? "none" : status);
                // Last run times per dataset, later reduced to the dataset's LastCheckRunAt.
                Bucket(histDates, datasetId).Add(Str(check["lastCheckRunTime"]));
            }
            var attached = SodaValues.List(check["datasets"]).ToList();
            var evColumn = ColumnOf(check, def);
            if (attached.Count > 0 && evColumn is not null)
            {
                var key = (AsText(Get(attached[0], "id")) ?? "", evColumn);
                if (!checkColumns.TryGetValue(key, out var col)) checkColumns[key] = col = new List<string>();
                col.Add(status);
            }
        }

        // --- instances: the Soda Cloud organisation, holds the freshness roll-ups ---
        _instances.Add(new SodaInstance
        {
            UniqueId = instanceKey,
            ParentKey = null,
            Name = TruncateName(InstanceDisplayName(configuredName, login, baseUrl))!,
            DeploymentType = "soda-cloud",
            Region = _options.EffectiveRegion,
            LastScanAt = MaxTs(checks.Select(c => Str(c["lastCheckRunTime"]))),
            DataTimestamp = MaxTs(checks.Select(c => Str(Get(c["lastCheckResultValue"], "dataTimestamp")))),
            WebUrl = _client.BaseUrl,
        });

        // --- data sources: every listed datasource and every one a dataset refers to ---
        // Every datasource referenced by a dataset must exist as a row: the strong reference fails on dangling
        var allDatasourceNames = new Dictionary<string, (JObject? Row, JObject? Datasource)>(StringComparer.Ordinal);
        // Listed datasources enter first with their own row; inline datasources from datasets are
        // merged below.
        foreach (var ds in datasources)
            allDatasourceNames[AsText(ds["name"]) ?? ""] = (ds, null);
        foreach (var d in datasets)
        {
            var inlineDatasource = d["datasource"] as JObject;
            // Takes the inline datasource name, else the first segment of the dataset qualified
            // name, else an empty name.
            var name = AsText(Or(Get(inlineDatasource, "name"))) is { Length: > 0 } n ? n : DqnParts(Str(d["datasetQualifiedName"])).FirstOrDefault() ?? "";
            // A listed datasource keeps its row and gains only the first inline datasource seen;
            // an unlisted one is created from the inline data alone.
            if (!allDatasourceNames.TryGetValue(name, out var existing))
                allDatasourceNames[name] = (null, inlineDatasource ?? new JObject());
            else if (existing.Datasource is null)
                allDatasourceNames[name] = (existing.Row, inlineDatasource ?? new JObject());
        }
        var prefixSetByDatasourceName = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
        var datasetCountByDatasourceName = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var d in datasets)
        {
            var ds = AsText(Get(d["datasource"], "name")) ?? "";
            // Counted under the inline datasource name only; datasets without one count under "".
            datasetCountByDatasourceName[ds] = datasetCountByDatasourceName.GetValueOrDefault(ds) + 1;
            // Collects distinct prefixes per datasource, sorted ordinally.
            if (Truthy(Get(d["datasource"], "prefix")))
            {
                if (!prefixSetByDatasourceName.TryGetValue(ds, out var set)) prefixSetByDatasourceName[ds] = set = new SortedSet<string>(StringComparer.Ordinal);
                set.Add(AsText(Get(d["datasource"], "prefix"))!);
            }
        }
        var datasourceKeyByName = new Dictionary<string, string>(StringComparer.Ordinal);
        // Ordinal ordering keeps the datasource rows identical across reruns.
        foreach (var kv in allDatasourceNames.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            var name = kv.Key;
            var (raw, inlineDatasource) = kv.Value;
            raw ??= new JObject();
            // Empty objects stand in so the field lookups below return null instead of failing.
            inlineDatasource ??= new JObject();
            var key = KDatasource(instanceName, name);
            datasourceKeyByName[name] = key;
            // A prefix is written only when the datasource's datasets agree on exactly one; with
            // none or several it stays null.
            var prefixes = prefixSetByDatasourceName.GetValueOrDefault(name);
            _datasources.Add(new SodaDatasource
            {
                UniqueId = key,
                ParentKey = instanceKey,
                Name = TruncateName(name)!,
                DatasourceType = Cell(Or(raw["type"], inlineDatasource["type"])),
                Prefix = prefixes is { Count: 1 } ? prefixes.First() : null,
                Label = Cell(Or(raw["label"], inlineDatasource["label"])),
                SodaId = Cell(raw["id"]),
                SodaVersion = Cell(Or(raw["version"], inlineDatasource["version"])),
                DatasetCount = datasetCountByDatasourceName.GetValueOrDefault(name),
                CreatedAt = Cell(raw["createdAt"]),
            });
        }

        // --- datasets ---
        var datasetKeyById = new Dictionary<string, string>(StringComparer.Ordinal);
        // Lets checks and reference definitions that name a dataset by qualified name find its
        // key.
        var datasetKeyByDqn = new Dictionary<string, string>(StringComparer.Ordinal);
        var datasetMeta = new Dictionary<string, DatasetMeta>(StringComparer.Ordinal); // key -> (datasourceName, physicalTable, type)
        // Detects two datasets that would produce the same key.
        var keysSeen = new HashSet<string>(StringComparer.Ordinal);
        // Ordered by qualified name (or id), so which of two colliding datasets keeps the plain
        // key is the same on every run.
        foreach (var d in datasets.OrderBy(x => AsText(Or(x["datasetQualifiedName"], x["id"])) ?? "", StringComparer.Ordinal))
        {
            var dqn = Str(d["datasetQualifiedName"]);
            var parts = DqnParts(dqn);
            var dsName = AsText(Or(Get(d["datasource"], "name"))) is { Length: > 0 } ndn ? ndn : parts.Count > 0 ? parts[0] : "default";
            var id = AsText(d["id"]) ?? "";
            // For "warehouse/public/orders" the parts are warehouse, public, orders; the
            // datasource is "warehouse" unless an inline name is given, and the tail is
            // "public/orders".
            var tail = parts.Count >= 2 ? string.Join("/", parts.Skip(1)) : AsText(Or(d["qualifiedName"], d["id"])) ?? "";
            var key = KDataset(instanceName, dsName, tail);
            if (keysSeen.Contains(key))
            {
                _logger.LogWarning("Soda: duplicate dataset key {Key}; suffixing with id", key);
                // The later dataset gets "#" and its id appended to the tail, for example
                // "public/orders#d2".
                key = KDataset(instanceName, dsName, $"{tail}#{id}");
            }
            keysSeen.Add(key);
            datasetKeyById[id] = key;
            if (!string.IsNullOrEmpty(dqn)) datasetKeyByDqn[dqn] = key;
            // The same example gives the physical table "public.orders".
            var ph = PhysicalTable(dqn, Str(d["qualifiedName"]));
            datasetMeta[key] = new DatasetMeta(dsName, ph, Get(d["datasource"], "type"));

            var counts = agg.GetValueOrDefault(id) ?? new Dictionary<string, long>();
            // Total of fetched checks for this dataset across all statuses, "none" included.
            var n = counts.Values.Sum();
            // Warns when the dataset's own checks field is not an integer equal to the fetched
            // total, as happens when monitors or out-of-scope checks are left out.
            if (!IsNull(d["checks"]) && !(d["checks"]!.Type == JTokenType.Integer && d["checks"]!.Value<long>() == n))
                _logger.LogWarning("Soda: dataset {Dqn}: API checks={ApiChecks}, fetched checks={Fetched}", dqn, d["checks"]!.ToString(Formatting.None), n);
            var contract = contractsById.GetValueOrDefault(id) ?? new JObject();

            _datasets.Add(new SodaDataset
            {
                UniqueId = key,
                ParentKey = datasourceKeyByName.GetValueOrDefault(dsName),
                Name = TruncateName(AsText(Or(d["label"], d["name"])))!,
                QualifiedName = Cell(d["qualifiedName"]),
                DataQualityStatus = Cell(d["checksEvaluationStatus"]),
                CheckCount = Cell(d["checks"]),
                FailedCheckCount = counts.GetValueOrDefault("fail"),
                WarnedCheckCount = counts.GetValueOrDefault("warn"),
                PassedCheckCount = counts.GetValueOrDefault("pass"),
                PassingChecksPercentage = Pct(d["passingChecksPercentage"]),
                ContractId = Cell(Or(d["contractId"], contract["id"])),
                ContractDefinition = Cell(contract["contents"]),
                DatasetQualifiedName = Cell(d["datasetQualifiedName"]),
                PhysicalTable = ph,
                SodaId = Cell(d["id"]),
                SodaVersion = Cell(d["version"]),
                IncidentCount = Cell(d["incidents"]),
                Owners = Owners(d["owners"]),
                Tags = Tags(d["tags"]),
                LastUpdated = Cell(d["lastUpdated"]),
                LastCheckRunAt = MaxTs(histDates.GetValueOrDefault(id) ?? new List<string>()),
                StatusPie = StatusPie(counts),
                WebUrl = Cell(d["cloudUrl"]),
            });
        }

        // --- columns (scanColumns decides which datasets are asked) ---
        var columnKeys = new HashSet<string>(StringComparer.Ordinal);
        // Counts datasets by where their columns came from: "profiling", "columns", "none" or
        // "skipped".
        var columnCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var d in datasets)
        {
            var id = AsText(d["id"]) ?? "";
            // Every dataset in this list received a key in the loop above, so the lookup cannot
            // miss.
            var datasetKey = datasetKeyById[id];
            // "none" skips every dataset, "checked" skips those whose checks field is falsy, and
            // any other value scans them all.
            if (scanColumns == "none" || (scanColumns == "checked" && !Truthy(d["checks"]))) { columnCounts["skipped"] = columnCounts.GetValueOrDefault("skipped") + 1; continue; }
            var (rows, source) = await FetchColumns(id, ct);
            columnCounts[source] = columnCounts.GetValueOrDefault(source) + 1;
            // Columns are sorted ordinally by name within each dataset.
            foreach (var (column, type, columnId) in rows.OrderBy(x => x.Name, StringComparer.Ordinal))
            {
                var columnKey = KColumn(datasetKey, column);
                // A second column producing the same key is skipped; the first one in name order
                // keeps the row.
                if (!columnKeys.Add(columnKey)) continue;
                // Matches the column name exactly as written by the checks, ordinal and
                // case-sensitive.
                var colChecks = checkColumns.GetValueOrDefault((id, column)) ?? new List<string>();
                _columns.Add(new SodaColumn
                {
                    UniqueId = columnKey,
                    ParentKey = datasetKey,
                    Name = TruncateName(column)!,
                    DataType = Cell(type),
                    SodaColumnId = Cell(columnId),
                    CheckCount = colChecks.Count,
                    DataQualityStatus = WorstStatus(colChecks),
                });
            }
        }

        // --- checks and optional check runs ---
        var columnKeysSeen = new HashSet<string>(_columns.Select(c => c.UniqueId), StringComparer.Ordinal);
        // With historyDays 30 the cutoff is the clock's time minus 30 days.
        var cutoff = UtcNow() - TimeSpan.FromDays(historyDays);
        // Sorted by the first attached dataset's qualified name, then "|", then the check name, so
        // check rows come out in the same order each run.
        foreach (var c in checks.OrderBy(x => string.Concat(AsText(Get(SodaValues.List(x["datasets"]).FirstOrDefault() ?? new JObject(), "qualifiedName")), "|", AsText(Or(x["name"]))), StringComparer.Ordinal))
        {
            var datasetIds = SodaValues.List(c["datasets"]).ToList();
            string? datasetKey = null;
            // The parent is the first attached dataset that resolves to a row; later ones only get
            // relations.
            foreach (var ds in datasetIds) { datasetKey = ResolveDataset(ds, datasetKeyById, datasetKeyByDqn); if (datasetKey is not null) break; }
            var id = CheckId(c);
            if (datasetKey is null)
            {
                // Such checks get no row, no runs and no relations; they are only counted and
                // logged.
                Unresolved("check_without_dataset");
                _logger.LogWarning("Soda: check {CheckId}: none of its datasets is in scope; skipped", id);
                continue;
            }

            // Every check in this loop went through the earlier loop, so its definition is
            // present.
            var def = defById[id];
            var checkType = Str(c["checkType"]);
            var result = c["lastCheckResultValue"] as JObject ?? new JObject();
            var numbers = ResultNumbers(result, checkType);
            var checkKey = KCheck(instanceName, id);

            // --- check result history back to the cutoff ---
            var results = await _client.GetPagedAsync($"/api/v1/checks/{id}/results", null, 100, r =>
                (ParseTs(Str(Or(r["scanTime"], r["dataTimestamp"]))) ?? cutoff) < cutoff, ct);

            var history = new JArray();
            // Walks the results from last to first, so the history array is the reverse of the
            // order the API returned.
            for (var i = results.Count - 1; i >= 0; i--)
            {
                var r = results[i];
                var label = ChartLabel(Str(Or(r["dataTimestamp"], r["scanTime"])));
                var cnt = HistoryCount(r, checkType);
                // A result without a chart label or a numeric point is left out of the sparkline.
                if (label is not null && cnt is not null)
                    history.Add(new JObject { ["nameKey"] = label, ["count"] = new JValue(cnt) });
            }

            var columnName = ColumnOf(c, def);
            // The datasource name comes from the metadata of the resolved parent dataset;
            // IncidentCount is the length of the incidents array, or 0 when it is not an array.
            _checks.Add(new SodaCheck
            {
                UniqueId = checkKey,
                ParentKey = datasetKey,
                Name = TruncateName(AsText(c["name"]))!,
                Definition = Cell(c["definition"]),
                CheckType = Cell(c["checkType"]),
                ColumnName = columnName,
                Outcome = Cell(c["evaluationStatus"]),
                CheckValue = Scalar(result["value"]),
                FailingRowCount = numbers.FailingRowCount,
                DatasourceName = datasetMeta[datasetKey].Datasource,
                Source = Cell(c["source"]),
                LastCheckRunAt = Cell(Or(c["lastCheckRunTime"], result["dataTimestamp"])),
                RowsTested = numbers.RowsTested,
                FailedRowsPercent = numbers.FailedRowsPercent,
                Measure = Cell(result["measure"]),
                FreshnessTimestamp = numbers.FreshnessTimestamp,
                ReferenceDataset = def.ReferenceDataset,
                ReferenceColumn = def.ReferenceColumn,
                IncidentCount = (c["incidents"] as JArray)?.Count ?? 0,
                CheckId = Cell(c["id"]),
                Diagnostics = Truthy(result["diagnostics"]) ? PyJson(RoundPercents(result["diagnostics"]), true) : null,
                History = history.Count > 0 ? PyJson(history, true) : null,
                WebUrl = Cell(c["cloudUrl"]),
            });

            // --- check runs ---
            if (runObjects)
            {
                // Every result the history request returned becomes a run row under this check.
                foreach (var r in results)
                {
                    var rn = ResultNumbers(r, checkType);
                    _checkRuns.Add(new SodaCheckRun
                    {
                        UniqueId = KRun(instanceName, AsText(r["id"]) ?? "None"),
                        ParentKey = checkKey,
                        Name = TruncateName(ChartLabel(Str(Or(r["dataTimestamp"], r["scanTime"]))))!,
                        Outcome = Cell(r["evaluationStatus"]),
                        CheckValue = Scalar(r["value"]),
                        Measure = Cell(r["measure"]),
                        FailingRowCount = rn.FailingRowCount,
                        RowsTested = rn.RowsTested,
                        FailedRowsPercent = rn.FailedRowsPercent,
                        DataTimestamp = Cell(r["dataTimestamp"]),
                        ScanTime = Cell(r["scanTime"]),
                        ScanId = Cell(r["scanId"]),
                        Diagnostics = Truthy(r["diagnostics"]) ? PyJson(RoundPercents(r["diagnostics"]), true) : null,
                    });
                }
            }

            // ---- relations ----
            foreach (var ds in datasetIds)
            {
                // The check relates to every attached dataset that has a row, not only to its
                // parent.
                var resolved = ResolveDataset(ds, datasetKeyById, datasetKeyByDqn);
                if (resolved is not null) Relate(resolved, checkKey);
            }
            if (columnName is not null)
            {
                // The column key is built under the parent dataset, so the column must belong to
                // that dataset.
                var columnKey = KColumn(datasetKey, columnName);
                if (columnKeysSeen.Contains(columnKey)) Relate(columnKey, checkKey);
                else Unresolved("check_column_not_found");
            }
            // Reference datasets are matched by dataset qualified name only.
            var refDataset = def.ReferenceDataset;
            if (!string.IsNullOrEmpty(refDataset))
            {
                if (datasetKeyByDqn.TryGetValue(refDataset, out var refKey))
                {
                    Relate(refKey, checkKey);
                    var refColumn = def.ReferenceColumn;
                    // A reference naming several columns, separated by commas, gets the dataset
                    // relation but no column relation.
                    if (!string.IsNullOrEmpty(refColumn) && !refColumn.Contains(','))
                    {
                        var refColumnKey = KColumn(refKey, refColumn);
                        if (columnKeysSeen.Contains(refColumnKey)) Relate(refColumnKey, checkKey);
                        else Unresolved("reference_column_not_found");
                    }
                }
                else Unresolved("reference_dataset_not_in_scope");
            }
        }

        // The summary also carries the client's request and retry counters.
        var line = $"Soda: {scopeText}{_datasources.Count} datasources, {_datasets.Count} datasets ({migratedSkipped} migrated v3 skipped), " +
                   $"{_columns.Count} columns ({string.Join(", ", columnCounts.Select(kv => $"{kv.Key} {kv.Value}"))}), {_checks.Count} checks, {_checkRuns.Count} check runs, " +
                   $"{_relations.Count} relations; API requests {string.Join(", ", _client.Calls.Select(kv => $"{kv.Key} {kv.Value}"))}; " +
                   $"retries {(_client.Retries.Count == 0 ? "none" : string.Join(", ", _client.Retries.Select(kv => $"{kv.Key}:{kv.Value}")))}";
        // Unresolved counts appear only when at least one reference failed.
        if (_unresolved.Count > 0) line += "; unresolved " + string.Join(", ", _unresolved.Select(kv => $"{kv.Key} {kv.Value}"));
        _logger.LogInformation("{Summary}", line);
        // Sent to the ingestion log as well; a failure there does not fail the scan.
        await LogToIngestion(SeverityEnum.Information, line);
    }

    /// <summary>
    /// A broken credential or a scope the key cannot see is indistinguishable from an empty organisation
    /// on the wire: both answer with an empty list. On a diff data source an empty snapshot deletes
    /// everything ingested before, so the scan stops before Write() unless allowEmptyCatalog is set.
    /// </summary>
    private async Task GuardAgainstEmptySnapshot(List<JObject> datasetsAll, List<JObject> checks,
        string includeMonitors, Func<JObject, bool>? checkInScope, CancellationToken ct)
    {
        // Describes the configured scope for the error texts, empty when there is no filter.
        var scopeParts = new List<string>();
        if (_datasourceFilter is not null) scopeParts.Add(string.Join(", ", _datasourceFilter));
        if (_datasourcePattern is not null) scopeParts.Add($"pattern '{_datasourcePattern}'");
        var scopeText = scopeParts.Count == 0 ? "" : " in the configured datasources (" + string.Join("; ", scopeParts) + ")";

        // Datasets are checked before checks, because without datasets no check can be in scope.
        if (datasetsAll.Count == 0)
        {
            if (_allowEmptyCatalog)
            {
                _logger.LogWarning("Soda: no datasets listed; allowEmptyCatalog is set, writing an empty catalog");
                return;
            }

            throw new SodaScanException(
                $"Soda Cloud listed no datasets{scopeText} for this API key. Refusing to write an empty " +
                $"catalog: on a diff data source it deletes everything ingested before. Check that the key's " +
                $"identity can View the datasets (a service account with View dataset on all datasets is " +
                $"recommended), or set allowEmptyCatalog in Optional Settings if the organisation is really " +
                $"empty.");
        }

        // Any fetched check means the snapshot is not empty.
        if (checks.Count > 0) return;
        // Sums only integer checks fields: datasets reporting 3, 0 and a missing value give 3.
        var reported = datasetsAll.Sum(d => d["checks"]?.Type == JTokenType.Integer ? d.Value<long>("checks") : 0L);
        // When no dataset reports checks, an empty check list is expected and accepted.
        if (reported == 0) return;
        if (includeMonitors == "false")
        {
            // The datasets' counts include monitors, which includeMonitors=false leaves out; one more request tells them apart.
            bool anyone;
            // Without a filter one page of size one is enough to show that any check exists with
            // monitors included.
            if (checkInScope is null)
            {
                var content = (await _client.GetAsync("/api/v1/checks",
                    new[] { new KeyValuePair<string, string>("includeMonitors", "true"), new KeyValuePair<string, string>("page", "0"), new KeyValuePair<string, string>("size", "1") }, ct) as JObject)?["content"] as JArray;
                anyone = content is not null && content.Count > 0;
            }
            else
                anyone = (await _client.GetPagedAsync("/api/v1/checks", new[] { new KeyValuePair<string, string>("includeMonitors", "true") }, 100, null, ct))
                    .Any(checkInScope);
            // Checks appear only when monitors are included, so the datasets' counts are monitors
            // and the empty list is accepted.
            if (anyone)
            {
                _logger.LogInformation("Soda: datasets report {Reported} checks and none is a check without monitors: all are metric monitors (includeMonitors=false)", reported);
                return;
            }
        }

        // From here the datasets report checks the key could not list.
        if (_allowEmptyCatalog)
        {
            _logger.LogWarning("Soda: no checks listed although datasets report {Reported}; allowEmptyCatalog is set", reported);
            return;
        }

        throw new SodaScanException(
            $"Soda Cloud listed no checks{scopeText} although the datasets report {reported}. Refusing to write a " +
            $"snapshot without checks: on a diff data source it deletes every check ingested before. Check the " +
            $"key's permissions, or set allowEmptyCatalog in Optional Settings.");
    }

    /// <summary>
    /// Expands the datasources filter and datasourcePattern into the set of datasource names to fetch.
    /// </summary>
    internal static (List<string> Fetch, HashSet<string> ExplicitNames) ResolveDatasourceFilter(
        IReadOnlyList<string>? wanted, Regex? pattern, IEnumerable<JObject> datasources)
    {
        // The datasource names visible to the key: non-empty, distinct and sorted ordinally; also
        // shown as the list of available names in the errors.
        var matching = datasources.Select(x => AsText(x["name"])).OfType<string>()
            .Where(n => n.Length > 0).Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).ToList();
        var available = matching.Count == 0 ? "none" : string.Join(", ", matching);
        var fetch = new SortedSet<string>(StringComparer.Ordinal);
        var explicitNames = new HashSet<string>(StringComparer.Ordinal);
        var missing = new List<string>();

        // Each wanted name matches case-insensitively, so "Sales" selects both "sales" and "SALES"
        // when both exist.
        foreach (var wantedName in wanted ?? Array.Empty<string>())
        {
            var actual = matching.Where(a => string.Equals(a, wantedName, StringComparison.OrdinalIgnoreCase)).ToList();
            // Misses are collected so that one exception lists every unmatched name.
            if (actual.Count == 0) missing.Add(wantedName);
            fetch.UnionWith(actual);
            explicitNames.UnionWith(actual);
        }
        if (missing.Count > 0)
            throw new SodaScanException(
                $"datasources: {string.Join(", ", missing.Select(m => $"'{m}'"))} matches no Soda datasource visible to " +
                $"this API key. Available datasources: {available}. " +
                $"Refusing to scan: on a diff data source a scope that matches nothing would delete everything ingested before.");

        // Pattern hits are added to the names to fetch but not to explicitNames, so an empty
        // pattern hit never counts as silent.
        if (pattern is not null)
        {
            List<string> hits;
            // The regex's own match timeout applies to each name; hitting it stops the scan with
            // the pattern in the message.
            try { hits = matching.Where(a => pattern.IsMatch(a)).ToList(); }
            catch (RegexMatchTimeoutException e)
            {
                throw new SodaScanException(
                    $"datasourcePattern '{pattern}' timed out ({pattern.MatchTimeout.TotalSeconds:0.#} s) on a datasource " +
                    $"name; simplify the pattern.", e);
            }

            if (hits.Count == 0)
                throw new SodaScanException(
                    $"datasourcePattern '{pattern}' matches no Soda datasource visible to this API key. Available " +
                    $"datasources: {available}. Refusing to scan: on a diff data source a scope that matches nothing " +
                    $"would delete everything ingested before.");
            fetch.UnionWith(hits);
        }

        // Names come back in ordinal order, which fixes the order of the per-datasource fetches.
        return (fetch.ToList(), explicitNames);
    }

    /// <summary>
    /// A dataset's datasource: the name of its inline datasource, else the first part of its dataset
    /// qualified name, else "default".
    /// </summary>
    private static string DatasetDatasource(JObject d)
    {
        // Same precedence as the dataset key, so the filter check and the key agree on the
        // datasource.
        var configured = AsText(Or(Get(d["datasource"], "name")));
        if (!string.IsNullOrEmpty(configured)) return configured;
        var parts = DqnParts(Str(d["datasetQualifiedName"]));
        return parts.Count > 0 ? parts[0] : "default";
    }

    /// <summary>
    /// The instance row's Name: the configured instance name, else the organisation name, else the host.
    /// </summary>
    private static string InstanceDisplayName(string? instanceName, JObject org, string host)
    {
        // Configured name first, then the organisation name from the login answer, then the host.
        if (!string.IsNullOrEmpty(instanceName)) return instanceName;
        var orgName = Truthy(org["organisationName"]) ? AsText(org["organisationName"]) : null;
        if (!string.IsNullOrEmpty(orgName)) return orgName!;
        return host;
    }

    /// <summary>The check's id, or "None" when it has none.</summary>
    private static string CheckId(JObject c) => AsText(c["id"]) ?? "None";

    /// <summary>
    /// The column a check evaluates: the check's own column, else the column named in its definition.
    /// Checks without either stay column-less.
    /// </summary>
    private static string? ColumnOf(JObject c, SodaDefinition p)
        => Truthy(c["column"]) ? AsText(c["column"]) : (string.IsNullOrEmpty(p.Column) ? null : p.Column);

    /// <summary>Resolve a check's dataset entry (id or qualifiedName) to our dataset key.</summary>
    private static string? ResolveDataset(JToken? ds, Dictionary<string, string> byId, Dictionary<string, string> byDqn)
    {
        // Tries the dataset id first, then the qualified name; a missing value is looked up as
        // "\0" so it never hits the "" entries stored for datasets without an id or name.
        if (byId.TryGetValue(AsText(Get(ds, "id")) ?? "\0", out var k)) return k;
        return byDqn.TryGetValue(AsText(Get(ds, "qualifiedName")) ?? "\0", out var k2) ? k2 : null;
    }

    // ---------------------------------------------------------------- columns

    private async Task<(List<(string Name, JToken? Type, JToken? Id)> Rows, string Label)> FetchColumns(string datasetId, CancellationToken ct)
    {
        // Profiling is tried first; an answer that is not an object stops the scan instead of
        // silently yielding no columns.
        try
        {
            var answer = await _client.GetAsync($"/api/v1/datasets/{datasetId}/profiling", null, ct);
            if (answer is not JObject profiling)
                throw new SodaScanException(
                    $"GET /api/v1/datasets/{{id}}/profiling for dataset {datasetId}: the answer is not an object " +
                    $"({(answer is null ? "empty body" : answer.Type.ToString())}); the scan stops instead of dropping its columns");
            var cols = SodaValues.List(profiling["columns"])
                .Where(c => Truthy(Get(c, "name")))
                .Select(c => (Name: AsText(Get(c, "name"))!, Type: Get(c, "type"), Id: Get(c, "id")))
                .ToList();
            // An empty profiling column list falls through to the /columns endpoint.
            if (cols.Count > 0) return (cols, "profiling");
        }
        catch (SodaNotFoundException) { }

        try
        {
            // Fallback listing; these rows carry no data type.
            var rows = (await _client.GetPagedAsync($"/api/v1/datasets/{datasetId}/columns", null, 1000, null, ct))
                .Where(c => Truthy(c["columnName"]))
                .Select(c => (Name: AsText(c["columnName"])!, Type: (JToken?)null, Id: c["columnId"]))
                .ToList();
            // An empty fallback is labelled "none" and yields no rows, without stopping.
            return (rows, rows.Count > 0 ? "columns" : "none");
        }
        catch (SodaNotFoundException e)
        {
            // A 404 from both endpoints stops the scan; a 404 only from profiling falls through to
            // /columns.
            throw new SodaScanException($"Dataset {datasetId}: neither /profiling nor /columns could be read (404); the scan stops instead of dropping its columns.", e);
        }
    }

    // -------------------------------------------------- derived helpers

    private static List<string> DqnParts(string? dqn) => (dqn ?? "").Split('/').Where(p => p.Length > 0).ToList();

    /// <summary>
    /// The qualified name's segments after the datasource joined by dots, else the plain qualified
    /// name, else null.
    /// </summary>
    private static string? PhysicalTable(string dqn, string? qualifiedName)
    {
        var parts = DqnParts(dqn);
        if (parts.Count >= 2) return string.Join(".", parts.Skip(1));
        if (!string.IsNullOrEmpty(qualifiedName)) return qualifiedName;
        return null;
    }

    /// <summary>The diagnostics block of a result: the entry for the check type, else the only entry.</summary>
    private static JObject DiagBlock(JObject result, string checkType)
    {
        // No diagnostics or an empty object gives an empty block, so the lookups below return
        // null.
        if (result?["diagnostics"] is not JObject diag || !diag.HasValues) return new JObject();
        // The entry named by the check type wins; otherwise a single object entry is used, and
        // several entries give nothing.
        if (!string.IsNullOrEmpty(checkType) && diag[checkType] is JObject hit) return hit;
        var obs = diag.Properties().Select(p => p.Value).OfType<JObject>().ToList();
        return obs.Count == 1 ? obs[0] : new JObject();
    }

    private static Numbers ResultNumbers(JObject result, string checkType)
    {
        var diag = DiagBlock(result, checkType);
        // Prefers checkRowsTested whenever the key exists, even with a null value, over
        // datasetRowsTested.
        var rowsTested = diag.ContainsKey("checkRowsTested") ? diag["checkRowsTested"] : diag["datasetRowsTested"];
        return new Numbers(Num(diag["failedRowsCount"]), Num(rowsTested), Pct(diag["failedRowsPercent"]), Cell(diag["actualTimestamp"]));
    }

    /// <summary>The sparkline value for one historical check result.</summary>
    private static object? HistoryCount(JObject result, string checkType)
    {
        // The failed row count is the point when present; otherwise the result's value is used.
        var diag = DiagBlock(result, checkType);
        if (!IsNull(diag["failedRowsCount"])) return Num(diag["failedRowsCount"]);

        var value = result["value"];
        if (IsNull(value)) return null;
        if (Str(result["measure"]) == "time")
        {
            double ms;
            if (value!.Type is JTokenType.Integer or JTokenType.Float) ms = value.Value<double>();
            else if (!double.TryParse(AsText(value), NumberStyles.Float, CultureInfo.InvariantCulture, out ms)) return null;
            // Time values are read as milliseconds and plotted in hours, for example 5,400,000
            // gives 1.5.
            return Round2(ms / 3_600_000);
        }
        // Only a scalar value makes a point on the chart.
        var parsed = Num(value);
        return parsed is string or long or double or bool ? parsed : null;
    }

    private static string? WorstStatus(IEnumerable<string> statuses)
    {
        // For pass, fail, warn the result is fail; with no ranked status it is null.
        string? best = null;
        foreach (var s in statuses)
            if (s is not null && StatusRank.TryGetValue(s, out var rank) && (best is null || rank > StatusRank[best])) best = s;
        return best;
    }

    private static string? StatusPie(Dictionary<string, long> counts)
    {
        // No pie for a dataset without checks or with counts summing to zero.
        if (counts.Count == 0 || counts.Values.Sum() == 0) return null;
        var slices = new JArray();
        // pass, warn and fail always come first, even at zero, so charts keep a fixed colour
        // order.
        foreach (var s in StatusOrder) slices.Add(new JObject { ["nameKey"] = s, ["count"] = counts.GetValueOrDefault(s) });
        // Other statuses such as "none" follow in ordinal order, only when non-zero; {fail: 2,
        // none: 1} gives pass 0, warn 0, fail 2, none 1.
        foreach (var (key, count) in counts.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            if (!StatusOrder.Contains(key) && count != 0) slices.Add(new JObject { ["nameKey"] = key, ["count"] = count });
        return PyJson(slices, true);
    }

    /// <summary>Owner principals as "type:name", comma separated. Source order is kept as received.</summary>
    private static string? Owners(JToken? owners)
    {
        var bits = new List<string>();
        foreach (var o in SodaValues.List(owners).OfType<JObject>())
        {
            string? bit;
            // A user owner without a usable display name is left out.
            if (Str(o["type"]) == "user" || o.ContainsKey("user"))
            {
                var display = UserDisplayName(Obj(o["user"]));
                bit = display is not null ? "user:" + display : null;
            }
            else
            {
                var type = AsText(Or(o["type"])) ?? "";
                // Takes the group object from the property named by the owner's type, else from
                // userGroup.
                var group = Or(o[type], o["userGroup"]) as JObject ?? new JObject();
                // Missing parts print as "None" through PyStr.
                bit = PyStr(o["type"]) + ":" + PyStr(Or(group["name"], group["id"]));
            }
            if (!string.IsNullOrEmpty(bit)) bits.Add(bit!);
        }
        return bits.Count > 0 ? string.Join(",", bits) : null;
    }

    internal static string? UserDisplayName(JObject u)
    {
        // Full name first, unless it is empty or contains '@'.
        string? name = Truthy(u["fullName"]) ? AsText(u["fullName"]) : null;
        if (string.IsNullOrEmpty(name) || name.Contains('@'))
        {
            // Then first and last name joined by a space, skipping falsy parts.
            var parts = new[] { u["firstName"], u["lastName"] }.Where(Truthy).Select(AsText);
            name = string.Join(" ", parts!);
        }
        if (string.IsNullOrEmpty(name) || name.Contains('@'))
            name = Truthy(u["userId"]) ? AsText(u["userId"]) : null;
        return string.IsNullOrEmpty(name) ? null : name;
    }

    /// <summary>Tags as a comma-separated list; an object tag gives its "name".</summary>
    private static string? Tags(JToken? tags)
    {
        // Object tags give their name and other tags their text; missing values print as "None".
        var bits = SodaValues.List(tags).Select(t => t is JObject o ? PyStr(o["name"]) : PyStr(t)).ToList();
        var text = string.Join(",", bits);
        return text.Length > 0 ? text : null;
    }

    /// <summary>
    /// Mirrors Python text conversion: null becomes "None" and booleans become "True" or "False".
    /// </summary>
    private static string PyStr(JToken? t) => t is null or JValue { Type: JTokenType.Null } ? "None" : t is JValue { Type: JTokenType.Boolean } v ? (v.Value<bool>() ? "True" : "False") : AsText(t) ?? "None";

    private static void Count(Dictionary<string, Dictionary<string, long>> agg, string id, string status)
    {
        if (!agg.TryGetValue(id, out var counts)) agg[id] = counts = new Dictionary<string, long>(StringComparer.Ordinal);
        // Creates the per-dataset map on first use and adds one to the status count.
        counts[status] = counts.GetValueOrDefault(status) + 1;
    }

    private static List<string> Bucket(Dictionary<string, List<string>> d, string id)
        => d.TryGetValue(id, out var v) ? v : d[id] = new List<string>();

    private void Relate(string from, string to)
    {
        // The pair set drops repeats before anything is added to the relation rows.
        if (_relationSet.Add((from, to))) _relations.Add(new SodaRelation { FromObjectKey = from, ToObjectKey = to });
    }

    /// <summary>
    /// Adds one to the counter for this reason.
    /// </summary>
    private void Unresolved(string what) => _unresolved[what] = _unresolved.GetValueOrDefault(what) + 1;

    // -------------------------------------------------- validation and output

    private sealed record DatasetMeta(string Datasource, string? Physical, JToken? Type);
    private sealed record Numbers(object? FailingRowCount, object? RowsTested, object? FailedRowsPercent, object? FreshnessTimestamp);

    /// <summary>
    /// Collects problem counts and logs them as one warning; it neither throws nor changes any row.
    /// </summary>
    private void Validate()
    {
        var problems = new Dictionary<string, int>(StringComparer.Ordinal);
        var keys = new HashSet<string>(StringComparer.Ordinal);
        void bad(string p) => problems[p] = problems.GetValueOrDefault(p) + 1;

        // First pass: all kinds share one key set, so the same key in two kinds also counts as a
        // duplicate.
        foreach (var (kind, rows) in new (string, IEnumerable<(string Key, string? Parent, string Name)>)[]
        {
            ("instance", _instances.Select(x => (x.UniqueId, x.ParentKey, x.Name))),
            ("datasource", _datasources.Select(x => (x.UniqueId, x.ParentKey, x.Name))),
            ("dataset", _datasets.Select(x => (x.UniqueId, x.ParentKey, x.Name))),
            ("column", _columns.Select(x => (x.UniqueId, x.ParentKey, x.Name))),
            ("check", _checks.Select(x => (x.UniqueId, x.ParentKey, x.Name))),
            ("check_run", _checkRuns.Select(x => (x.UniqueId, x.ParentKey, x.Name))),
        })
        foreach (var (key, parent, name) in rows)
        {
            if (!keys.Add(key)) bad("duplicate_key:" + kind);
            // Keys longer than 850 characters are counted, not shortened.
            if (key.Length > 850) bad("key_over_850");
            if (string.IsNullOrEmpty(name)) bad("empty_name:" + kind);
        }
        // Second pass after every key is known, so parents are found regardless of which kind was
        // listed first.
        foreach (var (kind, rows) in new (string, IEnumerable<(string Key, string? Parent, string Name)>)[]
        {
            ("instance", _instances.Select(x => (x.UniqueId, x.ParentKey, x.Name))),
            ("datasource", _datasources.Select(x => (x.UniqueId, x.ParentKey, x.Name))),
            ("dataset", _datasets.Select(x => (x.UniqueId, x.ParentKey, x.Name))),
            ("column", _columns.Select(x => (x.UniqueId, x.ParentKey, x.Name))),
            ("check", _checks.Select(x => (x.UniqueId, x.ParentKey, x.Name))),
            ("check_run", _checkRuns.Select(x => (x.UniqueId, x.ParentKey, x.Name))),
        })
        foreach (var (key, parent, name) in rows)
            if (parent is not null && !keys.Contains(parent)) bad("dangling_parent:" + kind);
        // Both ends of each relation must be an existing row key.
        foreach (var r in _relations)
            if (!keys.Contains(r.FromObjectKey) || !keys.Contains(r.ToObjectKey)) bad("dangling_relation");

        if (problems.Count > 0) _logger.LogWarning("Soda: validation problems {Problems}", string.Join(", ", problems.Select(kv => $"{kv.Key} {kv.Value}")));
    }

    private IReadOnlyCollection<(string, string)> Write()
    {
        // Creates the output directory if it is missing; existing files of the same name are
        // overwritten.
        Directory.CreateDirectory(_outPath);
        var byKind = new Dictionary<SodaEntityKey, IEnumerable<IRowable>>
        {
            [SodaEntityKey.Instance] = _instances,
            [SodaEntityKey.Datasource] = _datasources,
            [SodaEntityKey.Dataset] = _datasets,
            [SodaEntityKey.Column] = _columns,
            [SodaEntityKey.Check] = _checks,
            [SodaEntityKey.CheckRun] = _checkRuns,
            [SodaEntityKey.Relation] = _relations,
        };
        var outFiles = new List<(string, string)>();
        // Files are written in the order of the entity keys' values.
        foreach (var kind in SodaEntityKey.Items.OrderBy(k => k.Value))
        {
            var rows = byKind[kind].Select(r => r.ToRow()).ToList();
            var path = Path.Combine(_outPath, kind.Name + ".json");
            // Each row serialises to one line, so the files diff line by line across reruns.
            var sb = new StringBuilder("[\n");
            // One row per line, each row a JSON array.
            sb.AppendJoin(",\n", rows.Select(r => JsonConvert.SerializeObject(r, Formatting.None)));
            // An empty kind still gets a file, holding "[" and "]" on two lines.
            sb.Append(rows.Count > 0 ? "\n]\n" : "]\n");
            // UTF-8 without a byte-order mark.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            outFiles.Add((kind.Name, path));
            _logger.LogInformation("Soda: {File} {Count} rows", kind.Name, rows.Count);
        }
        return outFiles;
    }

    private async Task LogToIngestion(SeverityEnum severity, string message)
    {
        // Any failure is logged as a warning and swallowed, so logging never fails the run.
        try { await _ingestionLogger.Log(severity, IngestionLog.Info(message, LogTag)); }
        catch (Exception e) { _logger.LogWarning(e, "Soda: could not write the ingestion log line"); }
    }
}
