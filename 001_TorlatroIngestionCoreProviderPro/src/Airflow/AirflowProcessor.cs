/*
 * Scans one Airflow server through its REST API and writes what it finds (instance, connections,
 * variables, pools, optional datasets, DAGs, tasks and the edges between them) to one indented
 * JSON file per entity kind under the output folder. Process drives everything: it stores the HTTP
 * client, host name and API base in fields that every later request and key reads. Lists are read
 * page by page through PaginatedGet, mapped to entity objects whose keys have the form "short
 * name|host|…", and written by SaveEntity. Edges come from task downstream lists, from dataset
 * producer and consumer data cached by ProcessDatasets and, when enabled, from DAG source
 * analysis. They are then deduplicated and split into data lineage, task dependency and
 * conditional lineage files.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

using Torlatro.Ingestion.Core.Provider.Providers.Airflow.Entity;
using Torlatro.Ingestion.Shared.Security;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Airflow;

/// <summary>
/// Holds per-run state in fields, so one instance handles one scan at a time; Process overwrites
/// the client, host and API base each time it is called.
/// </summary>
public sealed class AirflowProcessor
{
    /// <summary>
    /// Folder that SaveEntity writes into; each entity kind gets its own file named after the
    /// entity key's Name with a .json extension.
    /// </summary>
    private readonly string _outPath;
    private readonly ILogger<AirflowProcessor> _logger;
    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// These fields stay unset until Process assigns them, so none of the request helpers may run
    /// before Process.
    /// </summary>
    private HttpClient _client = null!;
    private string _hostname = null!;
    private string _apiBase = null!;
    /// <summary>
    /// Set by DetectApiBase and passed to the source fetcher so it can build requests for the
    /// detected API version.
    /// </summary>
    private bool _isV2Api;
    /// <summary>
    /// Both helpers are built on the first ProcessConditionalLineage call and reused afterwards. A
    /// later Process call on the same instance keeps the client, API base and settings captured at
    /// that first call.
    /// </summary>
    private AirflowDagSourceFetcher? _sourceFetcher;
    private AirflowDagAstAnalyzer? _astAnalyzer;
    /// <summary>
    /// Conditional edges of this kind are filtered out in Process and never reach any output file.
    /// </summary>
    private const string ShortCircuitEdgeKind = "short_circuit";

    // Cached raw datasets for second-pass dataset relation processing
    private List<JObject> _rawDatasets = [];

    public AirflowProcessor(ILogger<AirflowProcessor> logger, ILoggerFactory loggerFactory, string outPath)
    {
        _logger = logger;
        _loggerFactory = loggerFactory;
        _outPath = outPath;
    }

    /// <summary>
    /// Returns one (entity name, file path) pair per written file, in write order. The dataset file
    /// is written only when IncludeDatasets is on; the three edge files are always written, even
    /// when empty.
    /// </summary>
    public async Task<IReadOnlyCollection<(string entityName, string path)>> Process(
        HttpClient client,
        AirflowConnectionOptions connectionOptions,
        AirflowSettings settings)
    {
        _client = client;
        // The bare host (scheme and path stripped, port kept) goes into every unique key, so the
        // same server reached through different URL forms still yields the same keys.
        _hostname = ExtractHostname(connectionOptions.Hostname);
        // Probes v2 then v1 and records which one answered; every later request is built on this
        // base.
        _apiBase = await DetectApiBase(connectionOptions.Hostname);

        var result = new List<(string entityName, string path)>();
        var dataLineageEdges = new List<AirflowDependency>();
        var taskDependencies = new List<AirflowDependency>();

        // Parent key of every top-level entity. For host "h" it is the Instance short name
        // followed by "|h".
        var instanceKey = $"{AirflowEntityKey.Instance.ShortName}|{_hostname}";

        _logger.LogInformation("Scanning instance metadata...");
        var instance = await ProcessInstance(instanceKey);
        result.Add(SaveEntity(new List<object[]> { instance.ToRow() }, AirflowEntityKey.Instance));

        _logger.LogInformation("Scanning connections...");
        var connections = await ProcessConnections(instanceKey);
        result.Add(SaveEntity(connections.Select(x => x.ToRow()).ToList(), AirflowEntityKey.Connection));
        _logger.LogInformation("Found {Count} connections", connections.Count);

        _logger.LogInformation("Scanning variables...");
        var variables = await ProcessVariables(instanceKey);
        result.Add(SaveEntity(variables.Select(x => x.ToRow()).ToList(), AirflowEntityKey.Variable));
        _logger.LogInformation("Found {Count} variables", variables.Count);

        _logger.LogInformation("Scanning pools...");
        var pools = await ProcessPools(instanceKey);
        result.Add(SaveEntity(pools.Select(x => x.ToRow()).ToList(), AirflowEntityKey.Pool));
        _logger.LogInformation("Found {Count} pools", pools.Count);

        var datasets = new List<AirflowDataset>();
        if (settings.IncludeDatasets)
        {
            _logger.LogInformation("Scanning datasets...");
            datasets = await ProcessDatasets(instanceKey);
            result.Add(SaveEntity(datasets.Select(x => x.ToRow()).ToList(), AirflowEntityKey.Dataset));
            _logger.LogInformation("Found {Count} datasets", datasets.Count);
        }

        _logger.LogInformation("Scanning DAGs...");
        // A null or blank pattern means every DAG is scanned.
        var compiledFilter = string.IsNullOrWhiteSpace(settings.DagFilterRegexp)
            ? null
            : TenantPattern.Compile(settings.DagFilterRegexp);
        var dags = await ProcessDags(instanceKey, compiledFilter);
        _logger.LogInformation("Found {Count} DAGs", dags.Count);

        var allTasks = new List<AirflowTask>();
        foreach (var dag in dags)
        {
            var tasks = await ProcessTasks(dag);
            dag.Tasks = tasks;
            allTasks.AddRange(tasks);

            // When task dependencies are treated as lineage, task edges go into the data lineage
            // list, so the task dependency file ends up empty.
            var depsList = settings.IncludeTaskDependenciesAsLineage ? dataLineageEdges : taskDependencies;
            foreach (var task in tasks)
            {
                foreach (var downstreamTaskId in task.DownstreamTaskIds)
                {
                    // The downstream key is built from ids alone, with no lookup. For DAG "etl" on
                    // host "h", task "extract" with downstream "load" gives an edge from the key
                    // ending "h|etl|extract" to the one ending "h|etl|load".
                    var downstreamKey = $"{AirflowEntityKey.Task.ShortName}|{_hostname}|{dag.DagId}|{downstreamTaskId}";
                    depsList.Add(new AirflowDependency
                    {
                        FromObjectKey = task.UniqueId,
                        ToObjectKey = downstreamKey
                    });
                }
            }
        }

        result.Add(SaveEntity(dags.Select(x => x.ToRow()).ToList(), AirflowEntityKey.Dag));
        result.Add(SaveEntity(allTasks.Select(x => x.ToRow()).ToList(), AirflowEntityKey.Task));
        _logger.LogInformation("Found {Count} tasks across all DAGs", allTasks.Count);

        // Build dataset relations from cached raw datasets
        if (settings.IncludeDatasets && datasets.Count > 0)
        {
            // Needs the raw JSON that ProcessDatasets cached, so it can only run after dataset
            // scanning.
            BuildDatasetRelations(datasets, dataLineageEdges);
        }

        var conditionalLineageEdges = new List<AirflowDependency>();
        if (settings.ParseDagSources)
        {
            // Source analysis runs over the DAGs that passed the filter, after their tasks have
            // been read.
            var conditionalEdges = await ProcessConditionalLineage(dags, settings);
            var datasetPrefix = $"{AirflowEntityKey.Dataset.ShortName}|";
            // && binds tighter than ||, so when datasets are excluded, an edge is kept only if
            // neither end is a dataset key. With datasets included, every non-short-circuit edge
            // is kept.
            var emittable = conditionalEdges
                .Where(e => !string.Equals(e.EdgeKind, ShortCircuitEdgeKind, StringComparison.Ordinal))
                .Where(e => settings.IncludeDatasets
                    || !e.FromObjectKey.StartsWith(datasetPrefix)
                    && !e.ToObjectKey.StartsWith(datasetPrefix))
                .ToList();
            foreach (var e in emittable)
            {
                var dependency = new AirflowDependency
                {
                    FromObjectKey = e.FromObjectKey,
                    ToObjectKey = e.ToObjectKey
                };
                // Unconditional source edges join the same list as API-derived lineage, so the
                // deduplication below merges them with it.
                if (e.IsConditional)
                {
                    conditionalLineageEdges.Add(dependency);
                }
                else
                {
                    dataLineageEdges.Add(dependency);
                }
            }
            _logger.LogInformation(
                "AST lineage: {Total} emittable edges -> {Cond} conditional (indirect_flow), {Uncond} unconditional (merged into data_lineage)",
                emittable.Count,
                emittable.Count(e => e.IsConditional),
                emittable.Count(e => !e.IsConditional));
        }

        // Deduplication runs only after all sources have added their edges, so a pair found by
        // both the API and the source analysis is written once.
        dataLineageEdges = DeduplicateEdges(dataLineageEdges);
        taskDependencies = DeduplicateEdges(taskDependencies);
        conditionalLineageEdges = DeduplicateEdges(conditionalLineageEdges);

        // A pair that already exists as solid lineage is dropped from the conditional list. If A→B
        // appears both unconditionally and conditionally, only the data lineage file contains it.
        var solidPairs = dataLineageEdges.Select(e => (e.FromObjectKey, e.ToObjectKey)).ToHashSet();
        conditionalLineageEdges = conditionalLineageEdges
            .Where(e => !solidPairs.Contains((e.FromObjectKey, e.ToObjectKey)))
            .ToList();

        result.Add(SaveEntity(dataLineageEdges.Select(x => x.ToRow()).ToList(), AirflowEntityKey.DataLineage));
        result.Add(SaveEntity(taskDependencies.Select(x => x.ToRow()).ToList(), AirflowEntityKey.TaskDependency));
        result.Add(SaveEntity(conditionalLineageEdges.Select(x => x.ToRow()).ToList(), AirflowEntityKey.ConditionalLineage));

        _logger.LogInformation(
            "Emitted {Lineage} data lineage (core_dataSource), {TaskDeps} task dependencies (core_related), {Cond} conditional lineage (indirect_flow)",
            dataLineageEdges.Count, taskDependencies.Count, conditionalLineageEdges.Count);

        return result;
    }

    /// <summary>
    /// Fetches each DAG's source, skips missing or oversized sources, and gathers the analyzer's
    /// edges across all DAGs.
    /// </summary>
    private async Task<List<AirflowConditionalDependency>> ProcessConditionalLineage(
        IReadOnlyList<AirflowDag> dags, AirflowSettings settings)
    {
        if (_sourceFetcher is null || _astAnalyzer is null)
        {
            _sourceFetcher = new AirflowDagSourceFetcher(_client, _apiBase, _isV2Api,
                _loggerFactory.CreateLogger<AirflowDagSourceFetcher>());
            _astAnalyzer = new AirflowDagAstAnalyzer(_hostname, settings.CustomOperatorRules,
                _loggerFactory.CreateLogger<AirflowDagAstAnalyzer>(), settings.MaxSourceNestingDepth);
        }

        var aggregated = new List<AirflowConditionalDependency>();
        // Computed as a long, so a large KB setting cannot overflow int. For example, 512 KB gives
        // 524288 bytes.
        var maxBytes = settings.MaxSourceFileSizeKb * 1024L;

        foreach (var dag in dags)
        {
            var source = await _sourceFetcher.FetchAsync(dag.DagId);
            // A DAG whose source is null or empty adds no edges, and no warning is logged for it.
            if (string.IsNullOrEmpty(source))
            {
                continue;
            }

            // The limit is checked on UTF-8 bytes, not characters, so non-ASCII text reaches the
            // limit sooner.
            var byteCount = Encoding.UTF8.GetByteCount(source);
            if (byteCount > maxBytes)
            {
                _logger.LogWarning(
                    "DAG {DagId} source size {Size} bytes exceeds limit {Limit}; skipping AST",
                    dag.DagId, byteCount, maxBytes);
                continue;
            }

            var edges = await _astAnalyzer.AnalyzeAsync(dag.DagId, source);
            aggregated.AddRange(edges);
        }

        return DeduplicateConditionalEdges(aggregated);
    }

    /// <summary>
    /// Two edges count as equal only when all seven fields match. The same endpoints with a
    /// different branch label or condition are both kept. The first occurrence wins and input order
    /// is preserved.
    /// </summary>
    private static List<AirflowConditionalDependency> DeduplicateConditionalEdges(
        IEnumerable<AirflowConditionalDependency> edges)
    {
        var seen = new HashSet<(string, string, string, bool, string, string, bool)>();
        var result = new List<AirflowConditionalDependency>();
        foreach (var edge in edges)
        {
            var key = (edge.FromObjectKey, edge.ToObjectKey, edge.EdgeKind, edge.IsConditional,
                       edge.ConditionExpression, edge.BranchLabel, edge.IsDynamic);
            if (seen.Add(key))
            {
                result.Add(edge);
            }
        }
        return result;
    }

    private async Task<AirflowInstance> ProcessInstance(string instanceKey)
    {
        // AirflowVersion stays null when the response has no "version" field. A non-success status
        // throws and stops the whole scan.
        var version = await SendGetRequest<JObject>($"{_apiBase}/version");

        return new AirflowInstance
        {
            UniqueId = instanceKey,
            Name = _hostname,
            Hostname = _hostname,
            AirflowVersion = version?["version"]?.ToString()
        };
    }

    private async Task<List<AirflowDag>> ProcessDags(string instanceKey, Regex? filter)
    {
        var dags = new List<AirflowDag>();
        var items = await PaginatedGet($"{_apiBase}/dags", "dags");

        foreach (var item in items)
        {
            var dagId = item["dag_id"]?.ToString();
            if (string.IsNullOrEmpty(dagId)) continue;
            // The pattern is matched against dag_id, not the display name.
            if (filter is not null && !filter.IsMatch(dagId)) continue;

            var uniqueId = $"{AirflowEntityKey.Dag.ShortName}|{_hostname}|{dagId}";

            // Each tag may be an object with a "name" field or a plain value; blank results are
            // dropped.
            var tags = item["tags"] is JArray tagArray
                ? tagArray.Select(t => t["name"]?.ToString() ?? t.ToString()).Where(t => !string.IsNullOrEmpty(t)).ToList()
                : [];

            var owners = item["owners"] is JArray ownerArray
                ? ownerArray.Select(o => o.ToString()).ToList()
                : [];

            dags.Add(new AirflowDag
            {
                UniqueId = uniqueId,
                ParentKey = instanceKey,
                DagId = dagId,
                Name = item["dag_display_name"]?.ToString() ?? dagId,
                Description = item["description"]?.ToString(),
                FileLocation = item["fileloc"]?.ToString(),
                Owners = owners.Count > 0 ? string.Join(", ", owners) : null,
                Tags = tags.Count > 0 ? string.Join(", ", tags) : null,
                ScheduleInterval = FormatSchedule(item["schedule_interval"]) ?? item["timetable_description"]?.ToString(),
                IsPaused = item.Value<bool?>("is_paused"),
                IsActive = item.Value<bool?>("is_active") ?? !item.Value<bool?>("is_stale"),
                IsSubdag = item.Value<bool?>("is_subdag"),
                MaxActiveRuns = item.Value<int?>("max_active_runs"),
                NextDagrun = item["next_dagrun"]?.ToString(),
                LastParsedTime = item["last_parsed_time"]?.ToString()
            });
        }

        return dags;
    }

    private async Task<List<AirflowTask>> ProcessTasks(AirflowDag dag)
    {
        var tasks = new List<AirflowTask>();
        // A single unpaged request per DAG; a response without a "tasks" array yields no tasks.
        var response = await SendGetRequest<JObject>($"{_apiBase}/dags/{dag.DagId}/tasks");
        var items = response?["tasks"] as JArray ?? new JArray();

        foreach (var item in items)
        {
            var taskId = item["task_id"]?.ToString();
            if (string.IsNullOrEmpty(taskId)) continue;

            var uniqueId = $"{AirflowEntityKey.Task.ShortName}|{_hostname}|{dag.DagId}|{taskId}";

            // The operator class name comes from the nested class_ref object when it is present.
            var classRef = item["class_ref"] as JObject;
            tasks.Add(new AirflowTask
            {
                UniqueId = uniqueId,
                ParentKey = dag.UniqueId,
                TaskId = taskId,
                Name = item["task_display_name"]?.ToString() ?? taskId,
                OperatorName = item["operator_name"]?.ToString(),
                OperatorClass = classRef?["class_name"]?.ToString(),
                Pool = item["pool"]?.ToString(),
                PoolSlots = item.Value<int?>("pool_slots"),
                Queue = item["queue"]?.ToString(),
                PriorityWeight = item.Value<int?>("priority_weight"),
                Retries = item.Value<int?>("retries"),
                TriggerRule = item["trigger_rule"]?.ToString(),
                DependsOnPast = item.Value<bool?>("depends_on_past"),
                Owner = item["owner"]?.ToString(),
                DownstreamTaskIds = item["downstream_task_ids"] is JArray ds
                    ? ds.Select(x => x.ToString()).ToList()
                    : [],
                UpstreamTaskIds = item["upstream_task_ids"] is JArray us
                    ? us.Select(x => x.ToString()).ToList()
                    : []
            });
        }

        return tasks;
    }

    private async Task<List<AirflowConnection>> ProcessConnections(string instanceKey)
    {
        var connections = new List<AirflowConnection>();
        // Only the fields mapped below are read from each connection; every other field in the
        // response is ignored.
        var items = await PaginatedGet($"{_apiBase}/connections", "connections");

        foreach (var item in items)
        {
            var connId = item["connection_id"]?.ToString();
            if (string.IsNullOrEmpty(connId)) continue;

            var uniqueId = $"{AirflowEntityKey.Connection.ShortName}|{_hostname}|{connId}";

            connections.Add(new AirflowConnection
            {
                UniqueId = uniqueId,
                ParentKey = instanceKey,
                ConnId = connId,
                Name = connId,
                ConnType = item["conn_type"]?.ToString(),
                Host = item["host"]?.ToString(),
                Port = item.Value<int?>("port"),
                Schema = item["schema"]?.ToString(),
                Login = item["login"]?.ToString()
            });
        }

        return connections;
    }

    private async Task<List<AirflowVariable>> ProcessVariables(string instanceKey)
    {
        var variables = new List<AirflowVariable>();
        var items = await PaginatedGet($"{_apiBase}/variables", "variables");

        foreach (var item in items)
        {
            var key = item["key"]?.ToString();
            if (string.IsNullOrEmpty(key)) continue;

            var uniqueId = $"{AirflowEntityKey.Variable.ShortName}|{_hostname}|{key}";

            variables.Add(new AirflowVariable
            {
                UniqueId = uniqueId,
                ParentKey = instanceKey,
                Key = key,
                Name = key,
                IsEncrypted = item.Value<bool?>("is_encrypted")
            });
        }

        return variables;
    }

    private async Task<List<AirflowPool>> ProcessPools(string instanceKey)
    {
        var pools = new List<AirflowPool>();
        var items = await PaginatedGet($"{_apiBase}/pools", "pools");

        foreach (var item in items)
        {
            var poolName = item["name"]?.ToString();
            if (string.IsNullOrEmpty(poolName)) continue;

            var uniqueId = $"{AirflowEntityKey.Pool.ShortName}|{_hostname}|{poolName}";

            pools.Add(new AirflowPool
            {
                UniqueId = uniqueId,
                ParentKey = instanceKey,
                PoolName = poolName,
                Name = poolName,
                Slots = item.Value<int?>("slots"),
                OccupiedSlots = item.Value<int?>("occupied_slots"),
                IncludeDeferred = item.Value<bool?>("include_deferred")
            });
        }

        return pools;
    }

    /// <summary>
    /// Tries the "datasets" endpoint first, then "assets". It returns an empty list when neither
    /// has items.
    /// </summary>
    private async Task<List<AirflowDataset>> ProcessDatasets(string instanceKey)
    {
        var datasets = new List<AirflowDataset>();

        // Older servers list datasets under "datasets"; newer ones under "assets". An empty or
        // not-found first result falls back; any other error on the first endpoint still throws.
        List<JObject> items;
        try
        {
            items = await PaginatedGet($"{_apiBase}/datasets", "datasets");
        }
        catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            items = [];
        }

        if (items.Count == 0)
        {
            // This second request is not guarded: a 404 or any other failure from "assets" throws
            // out of the scan.
            items = await PaginatedGet($"{_apiBase}/assets", "assets");
        }

        if (items.Count == 0)
        {
            _logger.LogDebug("Datasets not available (requires Airflow 2.4+)");
            return datasets;
        }

        // Cache raw JSON for second pass (dataset relations)
        _rawDatasets = items;

        foreach (var item in items)
        {
            var uri = item["uri"]?.ToString();
            if (string.IsNullOrEmpty(uri)) continue;

            // The unique key includes the fingerprint when one exists. With fingerprint "7" and
            // hash "abc…", the key ends "h|7|abc…"; without one it ends "h|abc…".
            var uriHash = GenerateUriHash(uri);
            // "id" takes precedence over "fingerprint" when both are present.
            var fingerprint = item["id"]?.ToString() ?? item["fingerprint"]?.ToString();
            var uniqueId = string.IsNullOrEmpty(fingerprint)
                ? $"{AirflowEntityKey.Dataset.ShortName}|{_hostname}|{uriHash}"
                : $"{AirflowEntityKey.Dataset.ShortName}|{_hostname}|{fingerprint}|{uriHash}";

            datasets.Add(new AirflowDataset
            {
                UniqueId = uniqueId,
                ParentKey = instanceKey,
                Fingerprint = fingerprint,
                Name = item["name"]?.ToString() ?? ExtractDatasetName(uri),
                Uri = uri,
                UriHash = uriHash,
                Description = item["extra"]?["description"]?.ToString()
                           ?? item["description"]?.ToString(),
                Owners = item["extra"]?["owners"]?.ToString()
                      ?? item["owners"]?.ToString(),
                Group = item["group"]?.ToString(),
                IsOrphaned = item.Value<bool?>("is_orphaned"),
                CreatedAt = item["created_at"]?.ToString(),
                UpdatedAt = item["updated_at"]?.ToString()
            });
        }

        return datasets;
    }

    /// <summary>
    /// Turns the cached raw dataset JSON into producer edges (task→dataset) and consumer edges
    /// (dataset→DAG), appending them to the lineage list.
    /// </summary>
    private void BuildDatasetRelations(
        List<AirflowDataset> datasets,
        List<AirflowDependency> dataLineageEdges)
    {
        // Build URI -> UniqueId lookup
        var uriToId = datasets.ToDictionary(d => d.Uri, d => d.UniqueId);

        foreach (var rawDataset in _rawDatasets)
        {
            var uri = rawDataset["uri"]?.ToString();
            // Raw entries whose URI did not become a dataset (empty or missing) produce no edges.
            if (string.IsNullOrEmpty(uri) || !uriToId.TryGetValue(uri, out var datasetKey)) continue;

            // Task -> Dataset edges (producer)
            if (rawDataset["producing_tasks"] is JArray producingTasks)
            {
                foreach (var pt in producingTasks)
                {
                    var taskDagId = pt["dag_id"]?.ToString();
                    var taskId = pt["task_id"]?.ToString();
                    if (string.IsNullOrEmpty(taskDagId) || string.IsNullOrEmpty(taskId)) continue;

                    // The task key is built from ids only, so it can name a task in a DAG the
                    // filter excluded or that was never scanned.
                    var taskKey = $"{AirflowEntityKey.Task.ShortName}|{_hostname}|{taskDagId}|{taskId}";
                    dataLineageEdges.Add(new AirflowDependency
                    {
                        FromObjectKey = taskKey,
                        ToObjectKey = datasetKey
                    });
                }
            }

            // Dataset -> DAG edges (consumer)
            // Check "consuming_dags" then fall back to "scheduled_dags"
            if ((rawDataset["consuming_dags"] ?? rawDataset["scheduled_dags"]) is JArray consumingDags)
            {
                // Consumer edges point at the DAG key, not at any task inside it.
                foreach (var cd in consumingDags)
                {
                    var dagId = cd["dag_id"]?.ToString();
                    if (string.IsNullOrEmpty(dagId)) continue;

                    var dagKey = $"{AirflowEntityKey.Dag.ShortName}|{_hostname}|{dagId}";
                    dataLineageEdges.Add(new AirflowDependency
                    {
                        FromObjectKey = datasetKey,
                        ToObjectKey = dagKey
                    });
                }
            }
        }
    }

    /// <summary>
    /// A non-success status throws HttpRequestException through EnsureSuccessStatusCode; the body
    /// is parsed with Json.NET.
    /// </summary>
    private async Task<T?> SendGetRequest<T>(string url)
    {
        var response = await _client.GetAsync(url);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync();
        return JsonConvert.DeserializeObject<T>(content);
    }

    /// <summary>
    /// Requests pages with offset/limit until a page is missing, empty or shorter than the limit.
    /// With 250 items and limit 100 it requests offsets 0, 100 and 200, and stops after the 50-item
    /// page. With exactly 200 items it also requests offset 200, which comes back empty.
    /// </summary>
    private async Task<List<JObject>> PaginatedGet(string endpoint, string key, int limit = 100)
    {
        var allItems = new List<JObject>();
        var offset = 0;

        while (true)
        {
            // Appends the paging parameters with "&" when the endpoint already carries a query
            // string.
            var separator = endpoint.Contains('?') ? "&" : "?";
            var url = $"{endpoint}{separator}offset={offset}&limit={limit}";
            var response = await SendGetRequest<JObject>(url);
            var items = response?[key] as JArray;

            if (items is null || items.Count == 0) break;

            foreach (var item in items)
            {
                // Entries that are not JSON objects are dropped silently.
                if (item is JObject obj)
                    allItems.Add(obj);
            }

            offset += limit;

            if (items.Count < limit) break;
        }

        return allItems;
    }

    private async Task<string> DetectApiBase(string hostname)
    {
        var baseUrl = hostname.TrimEnd('/');
        if (!baseUrl.StartsWith("http"))
            baseUrl = $"https://{baseUrl}";

        // Try v2 first, fallback to v1
        foreach (var version in new[] { "v2", "v1" })
        {
            try
            {
                var response = await _client.GetAsync($"{baseUrl}/api/{version}/version");
                if (response.IsSuccessStatusCode)
                {
                    _isV2Api = version == "v2";
                    _logger.LogInformation("Detected Airflow API {Version}", version);
                    return $"{baseUrl}/api/{version}";
                }
            }
            catch
            {
                // Try next version
            }
        }

        // Default to v1 if neither responds
        _isV2Api = false;
        // Reached when neither probe succeeded; v1 is assumed without further checking, and later
        // requests will surface any error.
        return $"{baseUrl}/api/v1";
    }

    private static string ExtractHostname(string url)
    {
        return url
            .Replace("http://", "")
            .Replace("https://", "")
            .Split('/')[0]
            .TrimEnd('/');
    }

    /// <summary>
    /// Returns null for a missing or JSON-null schedule. For an object it returns its "value"
    /// field, or the whole object's JSON text when there is no such field. Any other token is
    /// returned as its text.
    /// </summary>
    private static string? FormatSchedule(JToken? schedule)
    {
        if (schedule is null || schedule.Type == JTokenType.Null) return null;

        if (schedule is JObject obj)
        {
            return obj["value"]?.ToString() ?? obj.ToString();
        }

        return schedule.ToString();
    }

    /// <summary>
    /// Keeps the first 12 hex characters of the MD5 digest (48 bits), lowercased, so the key stays
    /// short and is the same for the same URI on every run.
    /// </summary>
    internal static string GenerateUriHash(string uri)
    {
        var hashBytes = MD5.HashData(Encoding.UTF8.GetBytes(uri));
        return Convert.ToHexString(hashBytes)[..12].ToLowerInvariant();
    }

    private static string ExtractDatasetName(string uri)
    {
        // Extract the last meaningful path segment from URI
        var withoutScheme = uri.Contains("://") ? uri.Split("://")[^1] : uri;
        var fileName = withoutScheme.Split('/')[^1];
        return string.IsNullOrEmpty(fileName) ? withoutScheme : fileName;
    }

    /// <summary>
    /// Keeps the first edge for each (from, to) pair. GroupBy preserves first-appearance order, so
    /// output order follows input order.
    /// </summary>
    private static List<AirflowDependency> DeduplicateEdges(List<AirflowDependency> edges)
    {
        return edges
            .GroupBy(e => (e.FromObjectKey, e.ToObjectKey))
            .Select(g => g.First())
            .ToList();
    }

    /// <summary>
    /// Creates or overwrites the entity's file. ChangeExtension replaces any dot suffix in the
    /// entity name with .json. Each row is serialized as a JSON array, so the file holds an array
    /// of arrays.
    /// </summary>
    private (string entityName, string path) SaveEntity(List<object[]> rows, AirflowEntityKey entityKey)
    {
        var path = Path.ChangeExtension(Path.Combine(_outPath, entityKey.Name), "json");
        using var writer = File.CreateText(path);
        using JsonTextWriter jsonWriter = new JsonTextWriter(writer) { Formatting = Formatting.Indented };
        var serializer = new JsonSerializer();
        serializer.Serialize(jsonWriter, rows);

        return (entityKey.Name, path);
    }
}
