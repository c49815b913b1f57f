/*
 * Scans one Milvus REST endpoint and turns its catalog into six JSON row files for ingestion.
 * Process first runs the whole scan. It walks the databases, then each database's collections, and
 * for each collection its fields, struct sub-fields, function relations, partitions and indexes,
 * filling six in-memory lists. Only after the scan does Save serialize each list into its own file
 * under the output path. Keys are built from name segments computed per level by MilvusKeys, so a
 * child key embeds its database and collection segments. Recoverable API failures become warnings
 * that are kept in Warnings and written to the ingestion log, while bad response shapes and an
 * empty catalog throw MilvusScanException and abort the scan.
 */
using System.Numerics;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Milvus.Entity;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Logging;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Core.Provider.Providers.Milvus;

/// <summary>Walks one Milvus endpoint and writes the 6 entity files + the ingestion log.</summary>
internal sealed class MilvusProcessor
{
    /// <summary>
    /// Tag attached to every ingestion log line written through Log.
    /// </summary>
    private const string LogTag = "Milvus";

    /// <summary>
    /// Maps the numeric function type codes from collections/describe to names; FunctionTypeName
    /// falls back to the number's string for a code not listed here.
    /// </summary>
    private static readonly IReadOnlyDictionary<long, string> FunctionTypes =
        new Dictionary<long, string>
        {
            [0] = "Unknown", [1] = "BM25", [2] = "TextEmbedding", [3] = "Rerank",
            [4] = "MinHash", [5] = "MolFingerprint",
        };

    // Server-internal fields that are not ingested.
    private static readonly HashSet<string> HiddenFields = new(StringComparer.Ordinal) { "$meta", "$namespace_id" };

    // Whole snake_case/camelCase/PascalCase words that mark a secret, and word pairs for the
    // composed keys. Bare 'key' is not a secret on its own.
    private static readonly HashSet<string> SecretWords = new(StringComparer.Ordinal)
    {
        "secret", "password", "passwd", "pwd", "token", "credential", "credentials", "auth",
        "authorization", "apikey", "accesskey", "privatekey", "secretkey",
    };

    /// <summary>
    /// Matched against adjacent words joined by an underscore, so 'apiKey', 'api-key' and 'API_KEY'
    /// all split into 'api' and 'key' and match 'api_key'.
    /// </summary>
    private static readonly HashSet<string> SecretWordPairs = new(StringComparer.Ordinal)
    {
        "api_key", "access_key", "private_key", "secret_key", "client_key", "account_key",
    };

    // The extfs keys whose values are kept; every other key of the extfs object is masked.
    private static readonly HashSet<string> ExtfsSafeKeys = new(StringComparer.Ordinal)
    {
        "cloud_provider", "storage_type", "endpoint_url", "region", "bucket_name", "use_ssl",
        "use_virtual_host", "use_iam", "anonymous", "load_frequency",
    };

    /// <summary>
    /// Shared by every Save call: each file is written on one line with no indentation.
    /// </summary>
    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Indented = false,
        // Non-ASCII is written verbatim instead of as \u escapes.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly MilvusApiClient _api;
    private readonly string _user;
    /// <summary>
    /// Empty means scan every visible database; a non-empty filter is scanned in its given order,
    /// and each entry must be visible or the scan throws.
    /// </summary>
    private readonly IReadOnlyList<string> _databaseFilter;
    /// <summary>
    /// When true, partitions/get_stats is never called and each partition reads its row count from
    /// an empty dict.
    /// </summary>
    private readonly bool _skipPartitionStats;
    /// <summary>
    /// Directory receiving the JSON files; Save names each file after its entity key.
    /// </summary>
    private readonly string _outPath;
    private readonly ILogger _logger;
    private readonly IIngestionLogger _ingestionLogger;

    /// <summary>
    /// Row buffers filled by the scan in discovery order and written out only after the scan
    /// completes; the count summary in Process reads them in the same order as the Save calls.
    /// </summary>
    private readonly List<MilvusDatabase> _databases = [];
    private readonly List<MilvusCollection> _collections = [];
    private readonly List<MilvusField> _fields = [];
    private readonly List<MilvusPartition> _partitions = [];
    private readonly List<MilvusIndex> _indexes = [];
    private readonly List<MilvusRelationEntity> _relations = [];

    public MilvusProcessor(MilvusApiClient api, string user, IReadOnlyList<string> databaseFilter,
        bool skipPartitionStats, string outPath, ILogger logger, IIngestionLogger ingestionLogger)
    {
        _api = api;
        _user = user;
        _databaseFilter = databaseFilter;
        _skipPartitionStats = skipPartitionStats;
        _outPath = outPath;
        _logger = logger;
        _ingestionLogger = ingestionLogger;
    }

    // Every warning of the scan; the ones not yet written to the ingestion log wait in _unlogged.
    public List<string> Warnings { get; } = [];
    private readonly List<string> _unlogged = [];

    /// <summary>
    /// Records a warning without writing it to the ingestion log; the pending entry is written by
    /// the next FlushWarnings, which WarnAsync runs at once and Process runs after the scan.
    /// </summary>
    public void Warn(string message)
    {
        Warnings.Add(message);
        _unlogged.Add(message);
        _logger.LogWarning("Milvus: {Message}", message);
    }

    /// <summary>Scans the endpoint and returns the (entityKey, file) pairs to ingest, in declaration order.</summary>
    public async Task<IReadOnlyCollection<(string EntityKey, string File)>> Process(CancellationToken ct)
    {
        // The scan must finish first, so an exception during the scan stops Process before any
        // file is created.
        await Scan(ct);
        // Writes any warning added through the public Warn that no WarnAsync flush has written
        // yet.
        await FlushWarnings();

        // The order of these six Save calls is the order of the returned pairs and must match the
        // positional count array zipped below.
        var outputs = new List<(string, string)>
        {
            Save(MilvusEntityKey.Database, _databases),
            Save(MilvusEntityKey.Collection, _collections),
            Save(MilvusEntityKey.Field, _fields),
            Save(MilvusEntityKey.Partition, _partitions),
            Save(MilvusEntityKey.Index, _indexes),
            Save(MilvusEntityKey.Relation, _relations),
        };

        // Pairs the i-th entity name with the i-th list size, giving one 'name=count' entry per
        // entity in the summary line.
        var counts = string.Join(", ", outputs.Select(r => r.Item1)
            .Zip(new[]
            {
                _databases.Count, _collections.Count, _fields.Count, _partitions.Count,
                _indexes.Count, _relations.Count,
            }, (key, count) => $"{key}={count}"));
        // Per-route call counts kept by the API client, appended to the summary.
        var calls = string.Join(", ", _api.Calls.Select(kv => $"{kv.Key}={kv.Value}"));
        await Log(SeverityEnum.Information,
            $"Milvus scan of {_api.BaseUrl} done: {counts} ({Warnings.Count} warnings; calls {calls})");
        return outputs;
    }

    // ---- scan -------------------------------------------------------------

    private async Task Scan(CancellationToken ct)
    {
        // Null when no user is configured or users/describe failed; unrestricted then depends on
        // the user name alone.
        var role = await WhoAmI(ct);
        // "unrestricted" = this identity sees every object (root, or the built-in admin role). A
        // zero-collection database is then truly empty, so the RBAC warning is not raised.
        var unrestricted = _user == "root" || (role != null && Contains(role, "admin"));
        if (role != null)
        {
            await Log(SeverityEnum.Information,
                $"Milvus identity {_user}, roles {MilvusJson.Dump(role)}{(unrestricted ? " (unrestricted)" : "")}");
        }

        var (dbs, visible) = await ListDatabases(ct);
        // Segments come from all visible databases, not just the scanned ones, so a database gets
        // the same segment with or without a filter, and every filtered name has an entry here.
        var dbSeg = MilvusKeys.Segments(visible);
        foreach (var db in dbs)
        {
            await ScanDatabase(db, dbSeg[db], unrestricted, ct);
        }

        // Checked after all databases are scanned; throwing here means the rows gathered so far
        // are never saved.
        if (_collections.Count == 0)
        {
            throw new MilvusScanException(
                $"scan resolved to zero collections in [{string.Join(", ", dbs)}]; refusing to report an empty catalog. "
                + "If RBAC is on, the role needs at least one collection-level privilege on the collections "
                + "(e.g. GetStatistics on collection '*'); see the Minimum Required Permissions of the Milvus connector.");
        }
    }

    private async Task<object?> WhoAmI(CancellationToken ct)
    {
        // The roles of the configured user; without a user there is nothing to look up.
        if (string.IsNullOrEmpty(_user))
        {
            return null;
        }
        try
        {
            return MilvusJson.Or(await _api.PostAsync("users/describe", Body(("userName", _user)), ct), new List<object?>());
        }
        catch (MilvusApiException e)
        {
            // Logged at information level only; the scan goes on without role data.
            _logger.LogInformation("Milvus: users/describe unavailable ({Error})", e.Message);
            return null;
        }
    }

    // A requested database that is not visible is an error: on a diff ingestion its objects
    // would otherwise be deleted.
    private async Task<(List<string> ToScan, List<string> Visible)> ListDatabases(CancellationToken ct)
    {
        List<string> visible;
        try
        {
            // The list call sends no body because it takes no database argument.
            var data = await _api.PostAsync("databases/list", null, ct);
            visible = Strings(data, "databases/list");
        }
        catch (MilvusEndpointMissingException e)
        {
            // Only the 404 case is rewrapped with the explanatory message; any other exception
            // from the list call propagates unchanged.
            throw new MilvusScanException(DatabasesRouteMissing(_api.BaseUrl, "databases/list"), e);
        }

        if (_databaseFilter.Count > 0)
        {
            // Ordinal comparison, so a filter entry 'Sales' does not match a visible 'sales'.
            var missing = _databaseFilter.Where(d => !visible.Contains(d, StringComparer.Ordinal)).ToList();
            if (missing.Count > 0)
            {
                throw new MilvusScanException(
                    $"database(s) [{string.Join(", ", missing)}] not visible to this identity; visible: [{string.Join(", ", visible)}]. "
                    + "Database names are case-sensitive. Remove a database from the databases setting to delete its objects.");
            }

            // The filter's own order is kept without re-sorting.
            return ([.._databaseFilter], visible);
        }

        // Codepoint order decides which database is scanned first.
        var toScan = visible.Order(PyStringComparer.Instance).ToList();
        return (toScan, visible);
    }

    // A 404 on the databases routes means an old server or a proxy that does not route them.
    internal static string DatabasesRouteMissing(string baseUrl, string path)
        => $"POST {baseUrl}/v2/vectordb/{path} answered HTTP 404. "
           + "Either the server is older than Milvus 2.4.18 (not supported; the minimum is 2.5.0), "
           + "or a proxy or ingress in front of it does not route /v2/vectordb/databases/*. "
           + "The scan stops instead of falling back to the 'default' database: on a diff ingestion "
           + "that would delete the objects of every other database.";

    private async Task<PyDict> DescribeDatabase(string db, CancellationToken ct)
    {
        try
        {
            // A successful answer must be an object; AsDict turns null into an empty dict.
            return AsDict(await _api.PostAsync("databases/describe", Body(("dbName", db)), ct), "databases/describe");
        }
        // A missing route and any other API failure both degrade into a warning: properties and
        // db_id are then empty.
        catch (MilvusEndpointMissingException)
        {
            await WarnAsync(
                $"databases/describe {db}: HTTP 404 -- a proxy or ingress does not route /v2/vectordb/databases/describe? "
                + "Database properties and db_id are left empty.");
            return new PyDict();
        }
        catch (MilvusApiException e)
        {
            await WarnAsync($"databases/describe {db} failed (needs DescribeDatabase): {e.Message}");
            return new PyDict();
        }
    }

    /// <summary>
    /// Collection names are sorted in codepoint order, so both scan order and segment input do not
    /// depend on the server's listing order.
    /// </summary>
    private async Task<List<string>> ListCollections(string db, CancellationToken ct)
        => Strings(await _api.PostAsync("collections/list", Body(("dbName", db)), ct), "collections/list")
            .Order(PyStringComparer.Instance)
            .ToList();

    /// <summary>
    /// A failed stats call only loses the row count: the warning is written and an empty dict is
    /// returned.
    /// </summary>
    private async Task<PyDict> CollectionStats(string db, string coll, CancellationToken ct)
    {
        try
        {
            return AsDict(await _api.PostAsync("collections/get_stats", Body(("dbName", db), ("collectionName", coll)), ct), "collections/get_stats");
        }
        catch (MilvusApiException e)
        {
            await WarnAsync($"get_stats {db}.{coll} failed (needs GetStatistics): {e.Message}");
            return new PyDict();
        }
    }

    /// <summary>
    /// Returns the error text instead of warning, so ScanCollection can fold every failure of one
    /// collection into a single warning.
    /// </summary>
    private async Task<(PyDict Stats, string? Error)> PartitionStats(string db, string coll, string part, CancellationToken ct)
    {
        try
        {
            var data = await _api.PostAsync("partitions/get_stats",
                Body(("dbName", db), ("collectionName", coll), ("partitionName", part)), ct);
            return (AsDict(data, "partitions/get_stats"), null);
        }
        catch (MilvusApiException e)
        {
            return (new PyDict(), e.Message);
        }
    }

    private async Task<PyDict> DescribeIndex(string db, string coll, string idx, CancellationToken ct)
    {
        var body = Body(("dbName", db), ("collectionName", coll), ("indexName", idx));
        var data = MilvusJson.Or(await _api.PostAsync("indexes/describe", body, ct), new List<object?>());
        // One row per index even when the answer carries several descriptors: the first one is used.
        var entry = data is List<object?> list && list.Count > 0 ? list[0] : MilvusJson.Or(data, new PyDict());
        return AsDict(entry, "indexes/describe");
    }

    private async Task ScanDatabase(string db, string dbSegment, bool unrestricted, CancellationToken ct)
    {
        // The database key uses only its own segment; collection, field, partition and index keys
        // add their segments after it.
        var dbKey = MilvusKeys.Key("database", dbSegment);
        var dbDesc = await DescribeDatabase(db, ct);
        // Properties arrive as a key/value list and are stored as JSON text.
        var dbProps = KvListToDict(dbDesc.Get("properties"), "databases/describe properties");
        var collections = await ListCollections(db, ct);
        // The database row is added before its collections are scanned, and CollectionCount is the
        // number of listed names.
        _databases.Add(new MilvusDatabase
        {
            UniqueId = dbKey,
            ParentKey = null,
            Name = MilvusKeys.Cap(db),
            DbId = dbDesc.Get("dbID") is { } dbId ? MilvusJson.PyStr(dbId) : null,
            CollectionCount = collections.Count,
            Properties = MilvusJson.JDump(dbProps),
        });
        _logger.LogInformation("Milvus: database {Db}: {Count} collections", db, collections.Count);

        // With an unrestricted identity an empty database is reported without a warning.
        if (collections.Count == 0 && !unrestricted)
        {
            await WarnAsync(
                $"database {db}: 0 collections visible -- empty, or hidden by RBAC (no collection-level grant)");
        }

        var collSegments = MilvusKeys.Segments(collections);
        foreach (var coll in collections)
        {
            // Each collection receives only its own segment; segments were computed over all names
            // of this database.
            await ScanCollection(db, coll, dbSegment, collSegments[coll], dbKey, ct);
        }
    }

    private async Task ScanCollection(string db, string coll, string dbSegment, string collSegment, string dbKey, CancellationToken ct)
    {
        var collKey = MilvusKeys.Key("collection", dbSegment, collSegment);
        var desc = AsDict(
            MilvusJson.Or(await _api.PostAsync("collections/describe",
                Body(("dbName", db), ("collectionName", coll)), ct), new PyDict()),
            "collections/describe");
        var stats = await CollectionStats(db, coll, ct);
        // Collection properties are read once here, both for the TTL value and for the stored
        // JSON.
        var collProps = KvListToDict(desc.Get("properties"), "collections/describe properties");

        var rawFields = Dicts(desc.Get("fields"), "collections/describe fields");
        // Hidden server fields are dropped before counting and numbering, so they take no ordinal
        // and get no row.
        var fields = rawFields.Where(f =>
            !(f.Get("name") is string name && HiddenFields.Contains(name))).ToList();
        var structFields = Dicts(desc.Get("structFields"), "collections/describe structFields");
        // A server that omits (or nulls) the array means no functions.
        var functionsRaw = Dicts(desc.Get("functions"), "collections/describe functions");

        // Each function is reduced to name, decoded type, input and output names, and masked
        // params; this shape is both serialized into Functions and used below to build relations.
        var functions = functionsRaw.Select(fn =>
        {
            var f = new PyDict();
            f.Set("name", fn.Get("name"));
            f.Set("type", FunctionTypeName(fn.Get("type")));
            f.Set("input", MilvusJson.Or(fn.Get("inputFieldNames"), new List<object?>()));
            f.Set("output", MilvusJson.Or(fn.Get("outputFieldNames"), new List<object?>()));
            f.Set("params", Redact(KvListToDict(fn.Get("params"), "function params")));
            return f;
        }).ToList();

        _collections.Add(new MilvusCollection
        {
            UniqueId = collKey,
            ParentKey = dbKey,
            Name = MilvusKeys.Cap(coll),
            Description = MilvusJson.Nz(desc.Get("description")),
            CollectionId = desc.Get("collectionID") is { } cid ? MilvusJson.PyStr(cid) : null,
            RowCount = stats.Get("rowCount"),
            ShardsNum = desc.Get("shardsNum"),
            PartitionsNum = desc.Get("partitionsNum"),
            ConsistencyLevel = MilvusJson.Nz(desc.Get("consistencyLevel")),
            EnableDynamicField = desc.Get("enableDynamicField"),
            AutoId = desc.Get("autoId"),
            LoadState = MilvusJson.Nz(desc.Get("load")),
            TtlSeconds = MilvusJson.AsInt(collProps.Get("collection.ttl.seconds")),
            Aliases = JoinAliases(desc.Get("aliases")),
            FieldCount = fields.Count + structFields.Count,
            Functions = MilvusJson.JDump(functions.Cast<object?>().ToList()),
            Properties = MilvusJson.JDump(collProps),
            ExternalSource = MilvusJson.Nz(desc.Get("externalSource")),
            ExternalSpec = SanitizeExternalSpec(desc.Get("externalSpec")),
        });

        // One segment set covers plain fields and struct fields together, so their key segments
        // are computed against each other within the collection.
        var fileSegments = MilvusKeys.Segments(fields.Select(f => NameOf(f, "field"))
            .Concat(structFields.Select(s => NameOf(s, "struct field"))).ToList());
        // Maps each field path (a plain name, or 'struct[sub]') to its key, so function inputs and
        // outputs and index field names can be resolved to rows.
        var fieldKeys = new Dictionary<string, string>(StringComparer.Ordinal);

        // The ordinal runs across plain fields and continues into struct fields; e.g. three fields
        // and one struct field are numbered 1, 2, 3 and 4.
        var ordinal = 0;
        foreach (var field in fields)
        {
            ordinal++;
            var name = NameOf(field, "field");
            var fk = MilvusKeys.Key("field", dbSegment, collSegment, fileSegments[name]);
            fieldKeys[name] = fk;
            _fields.Add(FieldRow(field, fk, collKey, ordinal, name));
        }

        // A struct field gets its own row plus one row per sub-field, parented to the struct
        // field and numbered from 1.
        foreach (var sf in structFields)
        {
            ordinal++;
            var sName = NameOf(sf, "struct field");
            var sKey = MilvusKeys.Key("field", dbSegment, collSegment, fileSegments[sName]);
            fieldKeys[sName] = sKey;
            _fields.Add(FieldRow(sf, sKey, collKey, ordinal, sName));

            var subs = Dicts(sf.Get("fields"), "structFields fields");
            var subSegments = MilvusKeys.Segments(subs.Select(x => NameOf(x, "struct sub-field")).ToList());
            var subOrdinal = 0;
            foreach (var sub in subs)
            {
                subOrdinal++;
                var subName = NameOf(sub, "struct sub-field");
                // Path of a sub-field, e.g. struct 'meta' with sub-field 'lang' gives
                // 'meta[lang]', the form function names are looked up by.
                var fqn = $"{sName}[{subName}]";
                // The key nests the sub-field's segment inside the struct field's segment,
                // mirroring the path shape.
                var subKey = MilvusKeys.Key("field", dbSegment, collSegment,
                    $"{fileSegments[sName]}[{subSegments[subName]}]");
                fieldKeys[fqn] = subKey;
                // Sub-field rows are parented to the struct field key, not the collection, and use
                // their own ordinal.
                _fields.Add(FieldRow(sub, subKey, sKey, subOrdinal, fqn));
            }
        }

        // Every input-output pair of a function gives one relation; e.g. two inputs and one output
        // yield two relations, and any pair naming an unknown field yields a warning instead.
        foreach (var fn in functions)
        {
            foreach (var src in MilvusJson.Iterate(fn.Get("input"), "function inputFieldNames"))
            {
                foreach (var dst in MilvusJson.Iterate(fn.Get("output"), "function outputFieldNames"))
                {
                    // Both ends must be strings found in fieldKeys, so struct sub-fields are
                    // reachable only by their 'struct[sub]' path.
                    if (src is string srcName && fieldKeys.TryGetValue(srcName, out var from)
                        && dst is string dstName && fieldKeys.TryGetValue(dstName, out var to))
                    {
                        _relations.Add(new MilvusRelationEntity
                        {
                            FromObjectKey = from,
                            ToObjectKey = to,
                            FunctionName = fn.Get("name"),
                            FunctionType = fn.Get("type"),
                        });
                    }
                    else
                    {
                        await WarnAsync($"{db}.{coll}: function {MilvusJson.PyStr(fn.Get("name"))} refers to unknown field {MilvusJson.PyStr(src)}->{MilvusJson.PyStr(dst)}");
                    }
                }
            }
        }

        // Partitions are automatic when the collection has a partition key field.
        var hasPartitionKey = fields.Any(f => MilvusJson.Truthy(f.Get("partitionKey")));
        // Not wrapped in a try: an API failure here propagates and stops the scan.
        var parts = await _api.PostAsync("partitions/list",
            Body(("dbName", db), ("collectionName", coll)), ct);
        var partNames = Strings(parts, "partitions/list");
        var partSegments = MilvusKeys.Segments(partNames);
        // Failure count and the first error text, summarized in one warning after the loop.
        var failed = 0;
        string? sampleError = null;
        foreach (var part in partNames)
        {
            var ps = new PyDict();
            if (!_skipPartitionStats)
            {
                var (stats2, error) = await PartitionStats(db, coll, part, ct);
                if (error is not null)
                {
                    failed++;
                    // Only the first error text is kept as a sample.
                    sampleError ??= error;
                }
                else
                {
                    ps = stats2;
                }
            }
            // A partition row is added even when its stats failed; its row count then comes from
            // an empty dict.
            _partitions.Add(new MilvusPartition
            {
                UniqueId = MilvusKeys.Key("partition", dbSegment, collSegment, partSegments[part]),
                ParentKey = collKey,
                Name = MilvusKeys.Cap(part),
                RowCount = ps.Get("rowCount"),
                IsAutoPartition = hasPartitionKey,
            });
        }
        if (failed > 0)
        {
            await WarnAsync($"partitions/get_stats {db}.{coll}: failed for {failed} of {partNames.Count} partitions "
                            + $"(needs GetStatistics); their row_count is empty. First error: {sampleError}");
        }

        // Indexes: names only, then one describe each.
        var idxList = await _api.PostAsync("indexes/list",
            Body(("dbName", db), ("collectionName", coll)), ct);
        // Index names go through the same name-array check as the other listings; each is then
        // described separately.
        var idxNames = Strings(idxList, "indexes/list");
        var idxSegments = MilvusKeys.Segments(idxNames);
        foreach (var idx in idxNames)
        {
            // DescribeIndex is not guarded, so a failing describe of any index aborts the scan.
            var ids = await DescribeIndex(db, coll, idx, ct);
            var iParams = KvListToDict(ids.Get("indexParams"), "indexes/describe indexParams");
            _indexes.Add(new MilvusIndex
            {
                UniqueId = MilvusKeys.Key("index", dbSegment, collSegment, idxSegments[idx]),
                ParentKey = collKey,
                Name = MilvusKeys.Cap(idx),
                FieldName = MilvusJson.Nz(ids.Get("fieldName")),
                IndexType = MilvusJson.Or(MilvusJson.Nz(ids.Get("indexType")), MilvusJson.Nz(iParams.Get("index_type"))),
                MetricType = MilvusJson.Or(MilvusJson.Nz(ids.Get("metricType")), MilvusJson.Nz(iParams.Get("metric_type"))),
                IndexState = MilvusJson.Nz(ids.Get("indexState")),
                IndexedRows = ids.Get("indexedRows"),
                TotalRows = ids.Get("totalRows"),
                PendingRows = ids.Get("pendingRows"),
                Params = MilvusJson.JDump(iParams),
                FailReason = MilvusJson.Nz(ids.Get("failReason")),
                FieldObjectKey = ids.Get("fieldName") is string fieldName
                    ? fieldKeys.GetValueOrDefault(fieldName)
                    : null,
            });
        }
    }

    // ---- value conversion --------------------------------------------------

    private static MilvusField FieldRow(PyDict f, string fk, string parentKey, int ordinal, string path)
    {
        // Type params such as dim, max_length and max_capacity are read from the field's params
        // list and also stored whole as JSON.
        var typeParams = KvListToDict(f.Get("params"), "field params");
        return new MilvusField
        {
            UniqueId = fk,
            ParentKey = parentKey,
            Name = MilvusKeys.Cap(f.Get("name")),
            Description = MilvusJson.Nz(f.Get("description")),
            DataType = MilvusJson.Nz(f.Get("type")),
            ElementType = MilvusJson.Nz(f.Get("elementType")),
            Dim = MilvusJson.AsInt(typeParams.Get("dim")),
            MaxLength = MilvusJson.AsInt(typeParams.Get("max_length")),
            MaxCapacity = MilvusJson.AsInt(typeParams.Get("max_capacity")),
            IsPrimaryKey = f.Get("primaryKey"),
            AutoId = f.Get("autoId"),
            IsPartitionKey = f.Get("partitionKey"),
            IsClusteringKey = f.Get("clusteringKey"),
            Nullable = f.Get("nullable"),
            DefaultValue = FlattenDefault(f.Get("defaultValue")),
            OrdinalPosition = ordinal,
            FieldId = f.Get("id"),
            IsFunctionOutput = MilvusJson.Truthy(f.Get("isFunctionOutput")),
            TypeParams = MilvusJson.JDump(typeParams),
            ElementNullable = MilvusJson.Truthy(f.Get("elementNullable")),
            TypeSchema = MilvusJson.JDump(f.Get("typeSchema")),
            FieldPath = path,
            ExternalField = MilvusJson.Nz(f.Get("externalField")),
        };
    }

    // A key/value pair list becomes a dict with string keys; a dict passes through as it is.
    internal static PyDict KvListToDict(object? items, string what)
    {
        // An object is returned as it is, without re-keying.
        if (items is PyDict asDict)
        {
            return asDict;
        }

        var dict = new PyDict();
        foreach (var item in MilvusJson.Iterate(items, what))
        {
            // Items that are not objects or lack a 'key' entry are skipped; a pair with no 'value'
            // maps its key to an empty string.
            if (item is PyDict pair && pair.Contains("key"))
            {
                dict.Set(KeyString(pair.Get("key"), what), pair.Contains("value") ? pair.Get("value") : "");
            }
        }
        return dict;
    }

    /// <summary>
    /// Scalar keys become text: null and booleans as literals, numbers through Dump; any other type
    /// throws.
    /// </summary>
    private static string KeyString(object? key, string what) => key switch
    {
        string s => s,
        null => "null",
        false => "false",
        true => "true",
        long or BigInteger or double => MilvusJson.Dump(key),
        _ => throw new MilvusScanException($"{what}: a {MilvusJson.TypeName(key)} cannot be a key"),
    };

    // A known function type becomes its name; an unknown number passes through as its string.
    internal static object? FunctionTypeName(object? t) => t switch
    {
        long n => FunctionTypes.TryGetValue(n, out var name) ? name : MilvusJson.PyStr(n),
        BigInteger b => MilvusJson.PyStr(b),
        bool flag => FunctionTypes[flag ? 1L : 0L],
        _ => t,
    };

    // A single-entry {"Data": {...}} wrapper is unwrapped to its value; any other object stays
    // JSON, and scalars become strings.
    internal static object? FlattenDefault(object? value)
    {
        // A null default stays null rather than becoming text.
        if (value == null)
        {
            return null;
        }
        if (value is PyDict payload)
        {
            // Without a 'Data' entry the payload itself is inspected, so a bare single-entry
            // object such as {"x": "a"} also flattens to 'a'.
            var data = MilvusJson.Or(payload.Contains("Data") ? payload.Get("Data") : payload, new PyDict());
            // Example: {"Data": {"x": 5}} has one inner entry, so value becomes 5 and is dumped to
            // text; an inner object with two entries keeps the whole payload as JSON.
            if (data is PyDict inner && inner.Count == 1)
            {
                value = inner.Items.First().Value;
            }
            else
            {
                return MilvusJson.JDump(payload);
            }
        }
        // Strings are returned raw; every other scalar is serialized by Dump.
        return value is string s ? s : MilvusJson.Dump(value);
    }

    // Function params whose key looks like a secret are masked.
    internal static PyDict Redact(PyDict prm)
    {
        // Keys are kept and only the values of secret-looking keys are replaced with '***'; the
        // input dict is not modified.
        var cleaned = new PyDict();
        foreach (var (k, v) in prm.Items)
        {
            cleaned.Set(k, IsSecretKey(k) ? "***" : v);
        }
        return cleaned;
    }

    internal static bool IsSecretKey(string key)
    {
        // Splits the key into lowercase words, e.g. 'accountKey' becomes 'account', 'key' and
        // matches the pair 'account_key', while 'keyName' becomes 'key', 'name' and matches
        // nothing.
        var words = new List<string>();
        var current = new StringBuilder();

        void Flush()
        {
            if (current.Length > 0)
            {
                words.Add(current.ToString());
                current.Clear();
            }
        }

        for (var i = 0; i < key.Length; i++)
        {
            var c = key[i];
            // Every non-alphanumeric ASCII character separates words.
            if (!char.IsAsciiLetterOrDigit(c))
            {
                Flush();
                continue;
            }
            // camelCase and acronym boundaries start a new word (HTTPServer -> http, server).
            if (char.IsAsciiLetterUpper(c) && current.Length > 0
                && (char.IsAsciiLetterLower(key[i - 1]) || char.IsAsciiDigit(key[i - 1])
                    || (i + 1 < key.Length && char.IsAsciiLetterLower(key[i + 1]) && char.IsAsciiLetterUpper(key[i - 1]))))
            {
                Flush();
            }
            current.Append(char.ToLowerInvariant(c));
        }
        Flush();

        // Whole-word match: 'tokenizer' is one word and does not match 'token'.
        if (words.Any(SecretWords.Contains))
        {
            return true;
        }
        // Adjacent pairs only; 'api_client_key' gives 'api_client' and 'client_key', and the
        // second matches.
        for (var i = 0; i + 1 < words.Count; i++)
        {
            if (SecretWordPairs.Contains(words[i] + "_" + words[i + 1]))
            {
                return true;
            }
        }
        return false;
    }

    // A spec that is not a JSON object string is masked whole; inside its extfs object only the
    // safe keys keep their values.
    internal static string? SanitizeExternalSpec(object? spec)
    {
        // A value that Truthy rejects yields null, so there is no spec.
        if (!MilvusJson.Truthy(spec))
        {
            return null;
        }
        if (spec is not string asString)
        {
            return "***";
        }
        object? parsed;
        try
        {
            parsed = MilvusJson.Parse(asString);
        }
        catch (JsonException)
        {
            return "***";
        }
        // Valid JSON that is not an object is masked whole.
        if (parsed is not PyDict decoded)
        {
            return "***";
        }
        // Only the extfs object is filtered; other top-level keys pass through unchanged, e.g. an
        // extfs with 'region' and 'secret_access' keeps region and masks the other.
        if (decoded.Get("extfs") is PyDict extfs)
        {
            var cleaned = new PyDict();
            foreach (var (k, v) in extfs.Items)
            {
                cleaned.Set(k, ExtfsSafeKeys.Contains(k) ? v : "***");
            }
            decoded.Set("extfs", cleaned);
        }
        // The spec is re-serialized after masking, so the stored text is re-encoded JSON, not the
        // server's original string.
        return MilvusJson.JDump(decoded);
    }

    /// <summary>
    /// Sorts alias names in codepoint order and joins them, e.g. ["b", "a"] gives 'a, b'; no
    /// aliases give null, and a non-string alias throws.
    /// </summary>
    private static string? JoinAliases(object? aliases)
    {
        var names = new List<string>();
        foreach (var item in MilvusJson.Iterate(aliases, "collections/describe aliases"))
        {
            names.Add(item as string ?? throw new MilvusScanException(
                $"collections/describe aliases: expected strings, got {MilvusJson.TypeName(item)}"));
        }
        var joined = string.Join(", ", names.Order(PyStringComparer.Instance));
        return joined.Length > 0 ? joined : null;
    }

    // Membership for the role bindings: list membership, dict keys or a substring.
    private static bool Contains(object? haystack, string needle) => haystack switch
    {
        List<object?> list => list.Any(x => x is string s && s == needle),
        PyDict dict => dict.Contains(needle),
        string s => s.Contains(needle, StringComparison.Ordinal),
        _ => false,
    };

    // ---- response shapes ---------------------------------------------------

    // A name array: null == absent; type drift is loud. The listing endpoints share this shape.
    private static List<string> Strings(object? data, string what)
        => MilvusJson.Iterate(data, what).Select(x => x as string ?? throw new MilvusScanException(
            $"{what}: expected names, got a {MilvusJson.TypeName(x)}")).ToList();

    /// <summary>
    /// Same contract as Strings, for arrays of objects such as fields, struct fields and functions.
    /// </summary>
    private static List<PyDict> Dicts(object? data, string what)
        => MilvusJson.Iterate(data, what).Select(x => x as PyDict ?? throw new MilvusScanException(
            $"{what}: expected objects, got a {MilvusJson.TypeName(x)}")).ToList();

    // A missing/null payload reads as empty; any other non-object value is an error.
    private static PyDict AsDict(object? data, string what)
        => MilvusJson.Or(data, new PyDict()) is PyDict dict
            ? dict
            : throw new MilvusScanException($"{what}: expected an object, got a {MilvusJson.TypeName(MilvusJson.Or(data, new PyDict()))}");

    /// <summary>
    /// Every field, struct field and sub-field needs a string name, since names drive keys,
    /// segments and relation lookups.
    /// </summary>
    private static string NameOf(PyDict f, string what)
        => f.Get("name") as string ?? throw new MilvusScanException($"collections/describe: a {what} without a string name");

    /// <summary>
    /// Builds a request body from string pairs; ToDictionary throws if a key repeats, and each
    /// caller passes distinct keys.
    /// </summary>
    private static Dictionary<string, string> Body(params (string Key, string Value)[] items)
        => items.ToDictionary(i => i.Key, i => i.Value, StringComparer.Ordinal);

    // ---- output ------------------------------------------------------------

    private (string EntityKey, string File) Save<T>(MilvusEntityKey entityKey, IReadOnlyCollection<T> entities) where T : IRowable
    {
        // Each row must have exactly as many cells as the field order lists for this entity; the
        // first mismatch throws.
        var expected = MilvusFieldOrder.ByMessageType[entityKey.Name].Length;
        // The file is the entity name with a .json extension under the output directory.
        var file = Path.ChangeExtension(Path.Combine(_outPath, entityKey.Name), "json");
        // File.Create replaces any existing file of the same name.
        using (var stream = File.Create(file))
        using (var writer = new Utf8JsonWriter(stream, WriterOptions))
        {
            // The file is an array of rows, each row a bare array of cells without property names.
            writer.WriteStartArray();
            foreach (var entity in entities)
            {
                var row = entity.ToRow();
                if (row.Length != expected)
                {
                    throw new InvalidOperationException($"{entityKey.Name}: row of {row.Length} cells, the contract has {expected}");
                }
                writer.WriteStartArray();
                foreach (var cell in row)
                {
                    WriteCell(writer, cell);
                }
                writer.WriteEndArray();
            }
            writer.WriteEndArray();
        }

        _logger.LogInformation("Milvus: wrote {Count} rows to {File}", entities.Count, entityKey.Name);
        return (entityKey.Name, file);
    }

    /// <summary>
    /// Writes one cell by its runtime type; values of any other type, and non-finite doubles, are
    /// written as raw Dump output with validation skipped.
    /// </summary>
    private static void WriteCell(Utf8JsonWriter writer, object? cell)
    {
        switch (cell)
        {
            case null:
                writer.WriteNullValue();
                break;
            case string s:
                writer.WriteStringValue(s);
                break;
            case bool b:
                writer.WriteBooleanValue(b);
                break;
            case long n:
                writer.WriteNumberValue(n);
                break;
            case int n:
                writer.WriteNumberValue(n);
                break;
            case double d when double.IsFinite(d):
                // Finite floats are written in their shortest round-trip form, not in
                // Utf8JsonWriter's number format.
                writer.WriteRawValue(MilvusJson.FloatRepr(d, true), true);
                break;
            default:
                writer.WriteRawValue(MilvusJson.Dump(cell), true);
                break;
        }
    }

    // ---- warnings and the ingestion log ------------------------------------

    private async Task WarnAsync(string message)
    {
        Warn(message);
        await FlushWarnings();
    }

    private async Task FlushWarnings()
    {
        // Lines are written one at a time, in the order the warnings were raised.
        foreach (var message in _unlogged)
        {
            await Log(SeverityEnum.Warning, message);
        }
        // Cleared after the loop; this is reached even if a write fails, because Log catches its
        // own errors.
        _unlogged.Clear();
    }

    /// <summary>
    /// Any exception from the ingestion logger is caught and reported to ILogger, so a logging
    /// failure does not stop the scan.
    /// </summary>
    private async Task Log(SeverityEnum severity, string message)
    {
        try
        {
            await _ingestionLogger.Log(severity, IngestionLog.Info(message, LogTag));
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Milvus: could not write the ingestion log line");
        }
    }
}
