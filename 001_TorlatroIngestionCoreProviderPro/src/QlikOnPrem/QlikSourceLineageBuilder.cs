/*
 * Builds lineage for Qlik source tables: a set of source nodes keyed by SourceTableKey and a set
 * of core_hasDataSource edges, where From has To as a data source. Input comes from app lineage
 * arrays (Annotate), script STOREs, resident loads, SQL and file reads found in scripts, and QVD
 * headers, and each input adds nodes and edges to the shared state. File nodes are indexed by file
 * stem, location and first reference, so a later STORE, header or script read can find the node an
 * earlier call created. An ambiguous stem turns off stem matching for that stem. Edges drawn from
 * QVD headers and writer apps are staged apart from the main edge set, and BuildRelations merges
 * them last, after dropped and nameless nodes are pruned and cycles in the main set are broken.
 * That makes BuildRelations and BuildSourceTables the final calls.
 */
using System.Text.RegularExpressions;
using Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>
/// Accumulates Qlik source tables from ApplicationLineage discriminator strings and
/// produces the core_sourceTable rows: one per distinct physical source, shared by
/// every app that references it, typed to the DataConnection that serves it.
/// </summary>
internal sealed class QlikSourceLineageBuilder
{
    /// <summary>
    /// Relation label given to every edge this builder adds, in the main set and in both staged
    /// sets.
    /// </summary>
    private const string HasDataSource = "core_hasDataSource";

    /// <summary>
    /// Only library-connection nodes that name both a schema and a table take part in the database
    /// copy done by CopyDatabaseOntoConnectionless.
    /// </summary>
    private static bool IsCrosswalkable(QlikSourceTable s) =>
        string.Equals(s.SourceKind, nameof(QlikSourceKind.LibConnection), StringComparison.Ordinal)
            && !string.IsNullOrEmpty(s.SourceSchema) && !string.IsNullOrEmpty(s.SourceTableName);

    /// <summary>
    /// Returns the single value the non-empty inputs agree on, ignoring case, or null. For example,
    /// "Sales", "SALES" and null give "Sales". "Sales" and "Hr" give null. An all-empty input also
    /// gives null.
    /// </summary>
    private static string? Agreed(IEnumerable<string?> values)
    {
        var distinct = values.Where(v => !string.IsNullOrEmpty(v)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return distinct.Count == 1 ? distinct[0] : null;
    }

    /// <summary>
    /// A blank side never counts as a difference, so a node that has no host is not in conflict
    /// with a target that has one.
    /// </summary>
    private static bool Different(string? a, string? b) =>
        !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) && !string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Directory part of a path, with backslashes turned into forward slashes, trailing slashes
    /// trimmed and the text lower-cased. "C:\Data\Sales.qvd" gives "c:/data". "Sales.qvd" and
    /// "/Sales.qvd" both give "". A null or empty path gives null, which callers read as "no folder
    /// stated".
    /// </summary>
    private static string? Dir(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        var normalised = path.Replace('\\', '/');
        var slash = normalised.LastIndexOf('/');
        return slash >= 0 ? normalised.Substring(0, slash).TrimEnd('/').ToLowerInvariant() : "";
    }

    private static bool SameName(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static bool SameText(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// File references are the two kinds that name a file, either a physical path or a path under a
    /// library connection.
    /// </summary>
    private static bool IsFileReference(QlikLineageRef r) => r.Kind is QlikSourceKind.FilePath or QlikSourceKind.LibFile;

    /// <summary>
    /// Every source node, keyed by SourceTableKey with ordinal comparison. Each path that adds a
    /// node here also adds its entry in _appsPerSource.
    /// </summary>
    private readonly Dictionary<string, QlikSourceTable> _sources = new(StringComparer.Ordinal);
    /// <summary>
    /// Committed edge set. The tuple type removes duplicates, so Add returning false is how callers
    /// tell that an edge already existed.
    /// </summary>
    private readonly HashSet<(string From, string To, string Relation)> _edges = new();
    /// <summary>
    /// Ids of the apps that reference each node. BuildSourceTables copies the set sizes into
    /// ReferencingAppCount.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _appsPerSource = new(StringComparer.Ordinal);
    /// <summary>
    /// First file key seen for each stem. IndexFileStem marks the stem in _ambiguousStems once a
    /// second, different key shares it, and every stem lookup checks that set first.
    /// </summary>
    private readonly Dictionary<string, string> _fileSourcesByStem = new(StringComparer.Ordinal);
    private readonly HashSet<string> _ambiguousStems = new();
    /// <summary>
    /// Location of each file key, taken from the first reference that names it. SameLocation
    /// compares a STORE against it.
    /// </summary>
    private readonly Dictionary<string, (string? HostFolder, string? Folder)> _fileLocations = new(StringComparer.Ordinal);
    /// <summary>
    /// First reference recorded for each file key. It is used to rebuild absolute paths, to issue
    /// QVD header requests and to place files by their physical path.
    /// </summary>
    private readonly Dictionary<string, QlikLineageRef> _fileRefs = new(StringComparer.Ordinal);

    /// <summary>
    /// Connection-name filter applied to loads, stores, header entries and folder placement. Each
    /// caller counts its own excluded items.
    /// </summary>
    public QlikConnectionExclusion Exclusion { get; init; } = QlikConnectionExclusion.None;

    /// <summary>
    /// File keys dropped because a script read them through an excluded connection. They leave the
    /// output, and BuildRelations removes their edges from all three edge sets.
    /// </summary>
    private readonly HashSet<string> _dropped = new(StringComparer.Ordinal);

    /// <summary>
    /// Compares (connection, table) pairs ignoring case on both parts, with a hash built to match
    /// that equality.
    /// </summary>
    private sealed class ConnectionTableComparer : IEqualityComparer<(string Connection, string Table)>
    {
        public static readonly ConnectionTableComparer Instance = new();
        public bool Equals((string Connection, string Table) x, (string Connection, string Table) y) =>
            StringComparer.OrdinalIgnoreCase.Equals(x.Connection, y.Connection)
            && StringComparer.OrdinalIgnoreCase.Equals(x.Table, y.Table);

        public int GetHashCode((string Connection, string Table) obj) =>
            HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Connection), StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Table));
    }

    /// <summary>
    /// Maps a (connection, table) pair to a node key. TryLinkTableToSource uses it for direct links
    /// before it falls back to file stems.
    /// </summary>
    private readonly Dictionary<(string Connection, string Table), string> _sourcesByName = new(ConnectionTableComparer.Instance);
    /// <summary>
    /// Keys of library-connection nodes that were seen again with a system, host or database
    /// different from the ones stored on the node.
    /// </summary>
    private readonly HashSet<string> _targetConflicts = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys whose database came only from a connection alias, reported as ByAlias by
    /// SourceDatabaseCoverage.
    /// </summary>
    private readonly HashSet<string> _aliasDatabases = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys whose database was filled in by CopyDatabaseOntoConnectionless, reported as Copied.
    /// </summary>
    private readonly HashSet<string> _copiedDatabases = new(StringComparer.Ordinal);
    /// <summary>
    /// File keys that at least one placed STORE writes.
    /// </summary>
    private readonly HashSet<string> _producedKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Pairs of file key and app id for STOREs placed by AddStoreTargets. AddWriterAppLineage uses
    /// them to skip a QVD-to-app edge that is already covered.
    /// </summary>
    private readonly HashSet<(string Key, string AppId)> _storedBy = new();
    /// <summary>
    /// Edges inferred from QVD headers and producer scripts. They stay staged until BuildRelations
    /// merges them without closing cycles.
    /// </summary>
    private readonly HashSet<(string From, string To, string Relation)> _headerEdges = new();
    /// <summary>
    /// Writer-app edges, staged the same way and merged after the header edges.
    /// </summary>
    private readonly HashSet<(string From, string To, string Relation)> _writerAppEdges = new();
    /// <summary>
    /// Every file key seen for each stem, in the order first seen. _fileSourcesByStem keeps only
    /// the first, while MatchFileNode chooses among all of these.
    /// </summary>
    private readonly Dictionary<string, List<string>> _fileKeysByStem = new(StringComparer.Ordinal);

    public int TargetConflicts => _targetConflicts.Count;

    /// <summary>
    /// Only library-connection nodes are checked. A database named on the reference overrides the
    /// target's database, just as it does when a node is created. Each conflicting key is counted
    /// once.
    /// </summary>
    private void NoteTargetConflict(QlikSourceTable node, QlikLineageRef reference, QlikConnectionTarget target)
    {
        if (node.SourceKind != nameof(QlikSourceKind.LibConnection)) return;
        if (Different(node.SourceSystem, target.System)
            || Different(node.SourceHost, target.Host)
            || Different(node.SourceDatabase, reference.Database ?? target.Database))
            _targetConflicts.Add(node.UniqueId!);
    }

    /// <summary>
    /// Cache of database connections by name, rebuilt by CachedDatabaseConnections.
    /// </summary>
    private Dictionary<string, QlikDataConnection> _databaseConnections = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Rebuilds the lookup only when a different collection instance, or a different count, is
    /// passed in. The same collection passed once per lineage entry reuses one dictionary.
    /// </summary>
    private IReadOnlyDictionary<string, QlikDataConnection> CachedDatabaseConnections(
        IReadOnlyCollection<QlikDataConnection> dataConnections)
    {
        if (!ReferenceEquals(_databaseConnectionsSource, dataConnections) || _databaseConnectionsCount != dataConnections.Count)
        {
            _databaseConnections = DatabaseConnectionsByName(dataConnections);
            _databaseConnectionsSource = dataConnections;
            _databaseConnectionsCount = dataConnections.Count;
        }
        return _databaseConnections;
    }

    private int _databaseConnectionsCount;
    private IReadOnlyCollection<QlikDataConnection>? _databaseConnectionsSource;

    /// <summary>
    /// Named connections that are not folders, with the first connection kept for each name
    /// ignoring case. ResolveLoad uses this map to turn an unknown load into a library load.
    /// </summary>
    internal static Dictionary<string, QlikDataConnection> DatabaseConnectionsByName(IReadOnlyCollection<QlikDataConnection> dataConnections) =>
        dataConnections
            .Where(c => !string.IsNullOrEmpty(c.Name) &&
                        !string.Equals(c.ConnectionType, "folder", StringComparison.OrdinalIgnoreCase))
            .GroupBy(c => c.Name!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// LinkResidentSource stops walking upstream once depth + 1 reaches this value, so depths 0 to
    /// 7 are followed and the rest are counted in ResidentDepthCapped.
    /// </summary>
    internal const int MaxResidentCollapseDepth = 8;

    /// <summary>
    /// A resolved load pairs a reference with a connection target parsed from an inline connection
    /// string, when the discriminator itself held one.
    /// </summary>
    internal readonly record struct QlikResolvedLoad(QlikLineageRef Reference, QlikConnectionTarget? Inline);

    /// <summary>
    /// Always returns at least one load, because every branch either returns a single load or
    /// checks that the table list is non-empty. Callers therefore read the first element without a
    /// check. All loads from one call share a single Kind.
    /// </summary>
    internal static List<QlikResolvedLoad> ResolveLoad(
        QlikLineageRef parsed, string? discriminator, string? statement, IReadOnlyDictionary<string, QlikDataConnection> databaseConnections)
    {
        // A library-connection load is split into one load per table that the statement names.
        if (parsed.Kind == QlikSourceKind.LibConnection)
            return PerTable(parsed, statement, inline: null);
        // Any other known kind (anything but Unknown or FilePath) is passed through unchanged.
        if (parsed.Kind is not (QlikSourceKind.Unknown or QlikSourceKind.FilePath))
            return [new(parsed, null)];

        // Connection name taken from the discriminator. When there is none, nothing can be
        // reinterpreted.
        var candidate = QlikSenseOnPremLineage.ConnectionNameCandidate(discriminator);
        if (candidate is null)
            return [new(parsed, null)];

        // An unknown load whose candidate is the name of a database connection becomes a library
        // load on that connection, with the tables taken from the statement.
        if (parsed.Kind == QlikSourceKind.Unknown && databaseConnections.TryGetValue(candidate, out var database))
            return PerTable(
                new QlikLineageRef(QlikSourceKind.LibConnection, database.Name, Path: null, Database: null, Schema: null, Table: null),
                statement, inline: null);
        // Only an inline connection string goes further. A FilePath whose candidate is not one
        // stays a file path.
        if (!QlikSenseOnPremLineage.IsInlineConnectionString(candidate))
            return [new(parsed, null)];

        var tables = QlikSenseOnPremLineage.AllTablesOf(statement);
        // When an inline connection names no table, the result is a single empty Unknown
        // reference.
        if (tables.Count == 0)
            return [new(new QlikLineageRef(QlikSourceKind.Unknown, null, null, null, null, null), null)];

        // The inline string is parsed once, and every table load shares the resulting target while
        // carrying no connection name.
        var target = QlikSenseOnPremLineage.ParseConnectionString(candidate, connectionType: null);
        return tables.Select(t => new QlikResolvedLoad(
            new QlikLineageRef(QlikSourceKind.LibConnection, null, null, t.Database, t.Schema, t.Table), target)).ToList();
    }

    /// <summary>
    /// Copies the reference once per table named in the statement, replacing database, schema and
    /// table. A statement naming two tables gives two loads on the same connection. A statement
    /// naming none gives the reference unchanged.
    /// </summary>
    private static List<QlikResolvedLoad> PerTable(
        QlikLineageRef reference, string? statement, QlikConnectionTarget? inline)
    {
        var tables = QlikSenseOnPremLineage.AllTablesOf(statement);
        return tables.Count == 0
            ? [new(reference, inline)]
            : tables.Select(t => new QlikResolvedLoad(
                  reference with { Database = t.Database, Schema = t.Schema, Table = t.Table },
                  inline)).ToList();
    }

    /// <summary>
    /// Joins every field that names the load, including the inline host and database, with '|', so
    /// a variable marker in any one of them flags the whole load. Null fields become empty text.
    /// </summary>
    private static bool HasUnresolvedVariable(QlikResolvedLoad load)
    {
        var r = load.Reference;
        return QlikSenseOnPremLineage.HasUnresolvedVariable(
            $"{r.ConnectionName}|{r.Path}|{r.Database}|{r.Schema}|{r.Table}|{load.Inline?.Host}|{load.Inline?.Database}");
    }

    /// <summary>
    /// A reference names a source only when its table is not blank. Loads that fail this test are
    /// counted as tableless and never become nodes.
    /// </summary>
    internal static bool NamesASource(QlikLineageRef reference) => !string.IsNullOrWhiteSpace(reference.Table);

    /// <summary>
    /// UnresolvedLoads counts lineage items dropped for unresolved variables, an Unknown shape or a
    /// refused file path. ResolvedLoads counts items with at least one usable load, and
    /// TablelessLoads counts items and header entries that named no table.
    /// </summary>
    public int UnresolvedLoads { get; private set; }
    public int ResolvedLoads { get; private set; }
    public int TablelessLoads { get; private set; }

    public int NamelessSourcesDropped { get; private set; }

    /// <summary>
    /// Counts loads skipped because of Exclusion, across Annotate, script reads, script SQL sources
    /// and TryLinkTableToSource.
    /// </summary>
    public int ExcludedAppLoads { get; private set; }

    public int ExcludedStoreTargets { get; private set; }
    public int ExcludedHeaderLoads { get; private set; }
    public int ExcludedWriterAppSources { get; private set; }
    public int ExcludedHeaderRequests { get; private set; }

    /// <summary>
    /// Number of file keys dropped because of an excluded script connection.
    /// </summary>
    public int DroppedFileNodes => _dropped.Count;

    /// <summary>
    /// A named connection is matched directly. A physical path is matched by the name of the folder
    /// connection that holds it. Anything else, or an empty exclusion, is never excluded.
    /// </summary>
    internal bool IsExcluded(QlikLineageRef reference, IReadOnlyCollection<QlikDataConnection> dataConnections)
    {
        if (Exclusion.IsEmpty) return false;
        if (!string.IsNullOrEmpty(reference.ConnectionName))
            return Exclusion.Matches(reference.ConnectionName);
        if (reference.Kind == QlikSourceKind.FilePath && !string.IsNullOrEmpty(reference.Path)
            && PlaceUnderFolderConnection(reference.Path, dataConnections) is { } placed)
            return Exclusion.Matches(placed.Connection);
        return false;
    }

    /// <summary>
    /// Reads one app's ApplicationLineage array. Each item is resolved into loads, filtered in
    /// stages, and each surviving load becomes a node shared across apps plus an app-to-source
    /// edge. Only the item's first load also annotates the app's own tables.
    /// </summary>
    public void Annotate(
        QlikApp app, IReadOnlyCollection<QlikTable> tables, JArray lineage, IReadOnlyCollection<QlikDataConnection> dataConnections)
    {
        // No lineage or no app id leaves the state untouched.
        if (lineage is null || lineage.Count == 0 || string.IsNullOrEmpty(app.Id)) return;

        var appId = app.Id;
        // Unlike the database map, this lookup includes folder connections, so file loads on a
        // library also get their connection id.
        var connectionsByName = dataConnections
            .Where(c => !string.IsNullOrEmpty(c.Name))
            .GroupBy(c => c.Name!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var databaseConnections = CachedDatabaseConnections(dataConnections);

        foreach (var item in lineage)
        {
            var discriminator = item["qDiscriminator"]?.ToString();
            var statement = item["qStatement"]?.ToString();
            var loads = ResolveLoad(QlikSenseOnPremLineage.Parse(discriminator, statement), discriminator, statement, databaseConnections);
            // Loads that are not external are skipped, and only those of Unknown kind count as
            // unresolved.
            if (!loads[0].Reference.IsExternal)
            {
                if (loads[0].Reference.Kind == QlikSourceKind.Unknown) UnresolvedLoads++;
                continue;
            }

            // Loads with unresolved variables are dropped. If none are left, the whole item counts
            // as unresolved.
            var resolved = loads.Where(l => !HasUnresolvedVariable(l)).ToList();
            if (resolved.Count == 0) { UnresolvedLoads++; continue; }

            // A FilePath refused by IsSafeFilePath is counted both as refused and as unresolved.
            // For example, "DSN=x;..." holds '=' and ';' and is refused.
            if (resolved[0].Reference.Kind == QlikSourceKind.FilePath && !IsSafeFilePath(resolved[0].Reference.Path))
            {
                RefusedNonFilePaths++;
                UnresolvedLoads++;
                continue;
            }

            // Loads left without a table make the item tableless. Otherwise the item counts once
            // as resolved, however many tables it has.
            resolved = resolved.Where(l => NamesASource(l.Reference)).ToList();
            if (resolved.Count == 0) { TablelessLoads++; continue; }

            ResolvedLoads++;
            foreach (var (reference, inline) in resolved)
            {
                // Exclusion is checked per table load, so one item can be partly excluded.
                if (IsExcluded(reference, dataConnections)) { ExcludedAppLoads++; continue; }

                QlikDataConnection? connection = null;
                if (!string.IsNullOrEmpty(reference.ConnectionName))
                    connectionsByName.TryGetValue(reference.ConnectionName, out connection);
                // An inline target wins. Otherwise the target is parsed from the named connection,
                // with nulls passed when there is no such connection.
                var target = inline ?? QlikSenseOnPremLineage.ParseConnectionString(connection?.ConnectionString, connection?.ConnectionType);
                var key = QlikSenseOnPremLineage.SourceTableKey(reference);

                // The first app to reference a key fixes the node's attributes. Later sightings
                // only record target conflicts.
                if (!_sources.TryGetValue(key, out var node))
                {
                    node = new QlikSourceTable
                    {
                        Key = key,
                        DataConnectionId = connection?.Id,
                        Name = reference.QualifiedName,
                        SourceKind = reference.Kind.ToString(),
                        SourceSystem = target.System,
                        SourceHost = target.Host,
                        SourceDatabase = reference.Database ?? target.Database,
                        SourceSchema = reference.Schema,
                        SourceTableName = reference.Table,
                        CrosswalkKey = QlikSenseOnPremLineage.CrosswalkKey(reference.Database ?? target.IdentityDatabase, reference.Schema, reference.Table)
                    };
                    _sources[key] = node;
                    _appsPerSource[key] = new HashSet<string>();
                    NoteAliasDatabase(key, reference, target);
                }
                else
                {
                    NoteTargetConflict(node, reference, target);
                }

                // TryAdd keeps the first key for each (connection, table) pair.
                if (!string.IsNullOrEmpty(reference.ConnectionName) && !string.IsNullOrEmpty(reference.Table))
                    _sourcesByName.TryAdd((reference.ConnectionName, reference.Table), key);
                IndexFileStem(reference, key);
                _appsPerSource[key].Add(appId);
                _edges.Add((appId, key, HasDataSource));

                // Only the item's first load, and only if it survived the filters as the same
                // object, annotates the app's tables, so a multi-table statement annotates at most
                // once.
                if (ReferenceEquals(reference, loads[0].Reference))
                    AnnotateTables(tables, reference, connection, target, key);
            }
        }
    }

    public int RefusedNonFilePaths { get; private set; }

    internal static bool IsSafeFilePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(new[] { '=', ';' }) >= 0) return false;
        if (IsRooted(path)) return LooksLikeFile(path);

        var first = path.Split(new[] { '/', '\\' }).FirstOrDefault(s => s.Length > 0) ?? "";
        return !first.Contains(':') || first.Length == 2 && char.IsAsciiLetter(first[0]);
    }

    /// <summary>
    /// Recorded only when the reference names no database and the target's database came from an
    /// alias.
    /// </summary>
    private void NoteAliasDatabase(string key, QlikLineageRef reference, QlikConnectionTarget target)
    {
        if (reference.Database is null && target.DatabaseFromAlias && target.Database is not null)
            _aliasDatabases.Add(key);
    }

    /// <summary>
    /// Matches the load to the app's tables by file stem for file loads and by table name ignoring
    /// case for others. It fills the connector and database only where empty, and links each
    /// matching table to the source.
    /// </summary>
    private void AnnotateTables(
        IReadOnlyCollection<QlikTable> tables, QlikLineageRef reference, QlikDataConnection? connection, QlikConnectionTarget target, string sourceKey)
    {
        if (string.IsNullOrEmpty(reference.Table)) return;
        var stemKey = reference.Kind is QlikSourceKind.FilePath or QlikSourceKind.LibFile ? QlikSenseOnPremLineage.FileStemKey(reference.Table) : null;
        foreach (var table in tables)
        {
            if (string.IsNullOrEmpty(table.TableName)) continue;
            var match = stemKey is not null
                ? stemKey == QlikSenseOnPremLineage.FileStemKey(table.TableName)
                : string.Equals(table.TableName, reference.Table, StringComparison.OrdinalIgnoreCase);
            if (!match) continue;

            table.ConnectorName ??= connection?.Name ?? reference.ConnectionName;
            table.DatabaseName ??= reference.Database ?? target.IdentityDatabase;
            _edges.Add((table.UniqueId!, sourceKey, HasDataSource));
            AnnotateFields(table, reference, target);
        }
    }

    /// <summary>
    /// Gives each named field a column crosswalk key, but only when database, schema and table are
    /// all known. With database "Sales", schema "dbo", table "Orders" and field "Id", the key is
    /// "SALES|DBO|ORDERS|ID|#|col". An existing key is kept.
    /// </summary>
    private static void AnnotateFields(QlikTable table, QlikLineageRef reference, QlikConnectionTarget target)
    {
        if (table.Fields is null || table.Fields.Count == 0) return;
        var database = reference.Database ?? target.IdentityDatabase;
        if (string.IsNullOrEmpty(database) || string.IsNullOrEmpty(reference.Schema) || string.IsNullOrEmpty(reference.Table)) return;

        var tableKey = $"{database}|{reference.Schema}|{reference.Table}".ToUpperInvariant();
        foreach (var field in table.Fields.Where(f => !string.IsNullOrEmpty(f.Name)))
            field.SourceCrosswalkKey ??= $"{tableKey}|{field.Name!.ToUpperInvariant()}|#|col";
    }

    /// <summary>
    /// Links a model table to a known source and returns whether a new edge was added. An exact
    /// (connection, table) match is tried first. The fallback is a file stem held by exactly one
    /// key, and an ambiguous or unknown stem gives false.
    /// </summary>
    public bool TryLinkTableToSource(string tableUniqueId, string? connectionName, string? sourceTable)
    {
        if (string.IsNullOrEmpty(sourceTable)) return false;
        if (Exclusion.Matches(connectionName)) { ExcludedAppLoads++; return false; }

        if (!string.IsNullOrEmpty(connectionName)
            && _sourcesByName.TryGetValue((connectionName, sourceTable), out var direct))
        {
            return _edges.Add((tableUniqueId, direct, HasDataSource));
        }

        var stemKey = QlikSenseOnPremLineage.FileStemKey(sourceTable);
        if (stemKey is null || _ambiguousStems.Contains(stemKey) || !_fileSourcesByStem.TryGetValue(stemKey, out var produced))
            return false;

        return _edges.Add((tableUniqueId, produced, HasDataSource));
    }

    /// <summary>
    /// Only file references are indexed. Location and reference are first-wins per key. The stem
    /// comes from Path, or from Table when Path is null.
    /// </summary>
    private void IndexFileStem(QlikLineageRef reference, string key)
    {
        if (reference.Kind is not (QlikSourceKind.FilePath or QlikSourceKind.LibFile)) return;
        _fileLocations.TryAdd(key, FileLocation(reference));
        _fileRefs.TryAdd(key, reference);

        var stemKey = QlikSenseOnPremLineage.FileStemKey(reference.Path ?? reference.Table);
        if (stemKey is null) return;

        if (!_fileKeysByStem.TryGetValue(stemKey, out var keys))
            _fileKeysByStem[stemKey] = keys = [];
        // A key is listed at most once per stem, so repeated sightings do not inflate the list
        // MatchFileNode reads.
        if (!keys.Contains(key, StringComparer.Ordinal)) keys.Add(key);

        // The same key seen again changes nothing. A different key with the same stem makes the
        // stem ambiguous for good.
        if (_fileSourcesByStem.TryGetValue(stemKey, out var holder))
        {
            if (!string.Equals(holder, key, StringComparison.Ordinal))
                _ambiguousStems.Add(stemKey);
            return;
        }
        _fileSourcesByStem[stemKey] = key;
    }

    public int AmbiguousFileNames => _ambiguousStems.Count;

    /// <summary>
    /// Live view of the produced keys, not a copy.
    /// </summary>
    public IReadOnlySet<string> ProducedSourceKeys => _producedKeys;

    public int UnplacedStores { get; private set; }
    public int IncrementalStores { get; private set; }

    /// <summary>
    /// Returns the number of core_hasDataSource edges added.
    /// </summary>
    public int AddStoreTargets(
        IReadOnlyCollection<(QlikApp App, IReadOnlyCollection<QlikTable> Tables, QlikScriptStoreTarget Store)> stores,
        IReadOnlyCollection<QlikDataConnection> dataConnections)
    {
        // Snapshot taken before the first pass, so stems indexed during this call do not hide each
        // other.
        var existingStems = _fileSourcesByStem.Keys.ToHashSet(StringComparer.Ordinal);

        var repairs = new Dictionary<string, QlikLineageRef>(StringComparer.Ordinal);
        foreach (var (_, _, store) in stores)
        {
            var stem = QlikSenseOnPremLineage.FileStemKey(store.Path);
            if (stem is null || existingStems.Contains(stem) || HasUnresolvedVariable(store)) continue;
            var reference = QlikSenseOnPremLineage.Parse(store.Path, null);
            if (reference.Kind is not (QlikSourceKind.FilePath or QlikSourceKind.LibFile) || IsExcluded(reference, dataConnections)) continue;
            var key = QlikSenseOnPremLineage.SourceTableKey(reference);
            // The first reference for a key wins. CreateFileNode later builds the node from it
            // only if a store is actually placed there.
            repairs.TryAdd(key, reference);
            IndexFileStem(reference, key);
        }

        var added = 0;

        foreach (var (app, tables, store) in stores)
        {
            // Stores whose path or table name still holds a variable are counted and skipped
            // before any lookup.
            if (HasUnresolvedVariable(store))
            {
                UnresolvedVariableStores++;
                continue;
            }
            if (!Exclusion.IsEmpty && IsExcluded(QlikSenseOnPremLineage.Parse(store.Path, null), dataConnections))
            {
                ExcludedStoreTargets++;
                continue;
            }
            var stemKey = QlikSenseOnPremLineage.FileStemKey(store.Path);
            // A store stays unplaced without an app id or stem, on an ambiguous stem, or on a stem
            // no file node holds.
            if (string.IsNullOrEmpty(app.Id) || stemKey is null || _ambiguousStems.Contains(stemKey) || !_fileSourcesByStem.TryGetValue(stemKey, out var key))
            {
                UnplacedStores++;
                continue;
            }

            // A stem match alone could join different folders. The STORE's location must not
            // contradict the node's.
            if (!SameLocation(QlikSenseOnPremLineage.Parse(store.Path, null), key, dataConnections))
            {
                LocationMismatchStores++;
                continue;
            }

            // Creates the node lazily from the repair reference, so repairs never placed leave no
            // node behind.
            if (!_sources.ContainsKey(key)) CreateFileNode(key, repairs[key], dataConnections);

            _producedKeys.Add(key);
            _storedBy.Add((key, app.Id!));

            if (AppReads(app.Id!, tables, key))
            {
                // An incremental app reads and writes its own store. Drawing the producer table onto
                // its own product would close a loop.
                IncrementalStores++;
            }
            else
            {
                // The file is linked to the model table the STORE wrote, exact case first. Without
                // such a table, it is linked to the app.
                var producer = ProducerTable(tables, store.TableName);
                if (_edges.Add((key, producer?.UniqueId ?? app.Id!, HasDataSource)))
                    added++;
            }
        }

        return added;
    }

    public int ResidentTableEdges { get; private set; }
    public int ResidentCollapsedEdges { get; private set; }
    public int ResidentLoadsSkipped { get; private set; }
    public int ResidentDepthCapped { get; private set; }

    /// <summary>
    /// Runs the per-app overload for each app in turn. The apps share no lookup state except the
    /// builder's edges and counters.
    /// </summary>
    public void AddResidentLoads(
        IReadOnlyCollection<(IReadOnlyCollection<QlikTable> Tables,
                             IReadOnlyCollection<QlikScriptResidentLoad> Loads,
                             IReadOnlyDictionary<string, QlikScriptTableSource> TableSources)> apps)
    {
        foreach (var (tables, loads, tableSources) in apps)
            AddResidentLoads(tables, loads, tableSources);
    }

    public void AddResidentLoads(
        IReadOnlyCollection<QlikTable> tables, IReadOnlyCollection<QlikScriptResidentLoad> loads,
        IReadOnlyDictionary<string, QlikScriptTableSource> tableSources)
    {
        // Builds a map from each loaded table to the tables it loads RESIDENT from. Loads with
        // variables on either side are skipped and counted.
        if (loads.Count == 0) return;

        var parents = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var sourceOf = tableSources.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
        foreach (var load in loads)
        {
            if (QlikSenseOnPremLineage.HasUnresolvedVariable(load.Table)
                || QlikSenseOnPremLineage.HasUnresolvedVariable(load.ResidentTable))
            { ResidentLoadsSkipped++; continue; }
            if (!parents.TryGetValue(load.Table, out var list)) parents[load.Table] = list = [];
            list.Add(load.ResidentTable);
        }

        foreach (var (name, sources) in parents)
        {
            // The target must be a model table with exactly the same name. Otherwise every
            // resident source listed for it counts as skipped.
            var target = ExactTable(tables, name);
            if (target is null) { ResidentLoadsSkipped += sources.Count; continue; }
            // The visited set is seeded with the target's own name, so a chain that loops back to
            // it stops.
            var visited = new HashSet<string>(StringComparer.Ordinal) { name };
            foreach (var source in sources)
                LinkResidentSource(target, source, tables, parents, sourceOf, visited, 0);
        }
    }

    private static QlikTable? ExactTable(IReadOnlyCollection<QlikTable> tables, string name) =>
        tables.FirstOrDefault(t => string.Equals(t.TableName, name, StringComparison.Ordinal));

    /// <summary>
    /// Depth-first walk from one resident source. A model table is linked directly and ends the
    /// branch. A table that was not kept is linked through its external script source, if it has
    /// one, and then through its own resident parents. For example, A loads from B and B from C,
    /// with only C kept: A gets a collapsed edge to C at depth 1.
    /// </summary>
    private void LinkResidentSource(
        QlikTable target, string sourceName,
        IReadOnlyCollection<QlikTable> tables,
        IReadOnlyDictionary<string, List<string>> parents,
        IReadOnlyDictionary<string, QlikScriptTableSource> tableSources,
        HashSet<string> visited, int depth)
    {
        if (!visited.Add(sourceName)) return;

        var sibling = ExactTable(tables, sourceName);
        if (sibling is not null)
        {
            // A resident load from itself adds no edge.
            if (string.Equals(sibling.UniqueId, target.UniqueId, StringComparison.Ordinal)) return;
            var edge = (target.UniqueId!, sibling.UniqueId!, HasDataSource);
            if (_edges.Add(edge))
            {
                // Depth 0 counts as a direct resident edge and deeper ones count as collapsed.
                // Duplicates count as neither.
                if (depth == 0) ResidentTableEdges++; else ResidentCollapsedEdges++;
            }
            return;
        }

        if (tableSources.TryGetValue(sourceName, out var source)
            && TryLinkTableToSource(target.UniqueId!, source.ConnectionName, source.SourceTable))
            ResidentCollapsedEdges++;

        // Tables with no resident parents end the walk.
        if (!parents.TryGetValue(sourceName, out var upstream)) return;
        if (depth + 1 >= MaxResidentCollapseDepth) { ResidentDepthCapped++; return; }

        foreach (var next in upstream)
            LinkResidentSource(target, next, tables, parents, tableSources, visited, depth + 1);
    }

    /// <summary>
    /// True when the app itself, or any of its tables, already has this file as a data source.
    /// </summary>
    private bool AppReads(string appId, IReadOnlyCollection<QlikTable> tables, string key) =>
        _edges.Contains((appId, key, HasDataSource))
        || tables.Any(t => _edges.Contains((t.UniqueId!, key, HasDataSource)));

    public int UnresolvedVariableStores { get; private set; }
    public int LocationMismatchStores { get; private set; }

    private static bool HasUnresolvedVariable(QlikScriptStoreTarget store) =>
        QlikSenseOnPremLineage.HasUnresolvedVariable(store.Path) || QlikSenseOnPremLineage.HasUnresolvedVariable(store.TableName);

    /// <summary>
    /// Whether a STORE names the same location as the file node it would produce.
    /// </summary>
    private bool SameLocation(QlikLineageRef store, string key, IReadOnlyCollection<QlikDataConnection> dataConnections)
    {
        var stored = FileLocation(store);
        if (!_fileLocations.TryGetValue(key, out var node)) return true;      // nothing to contradict
        // A library reference always has a non-null folder, so this case is reached only by a
        // physical reference without a path, or by a reference that names no file.
        if (stored.Kind is null && stored.Folder is null) return true;          // nothing stated to check

        if (stored.Kind is not null && node.HostFolder is not null)
            return stored.Kind == node.HostFolder && stored.Folder == node.Folder;

        if (stored.Kind is null && node.HostFolder is null)
            return stored.Folder == node.Folder;

        if (stored.Kind is not null)
        {
            // Works because folder placement stores the connection id on physical file nodes.
            var nodeConnectionId = _sources[key].DataConnectionId;
            return !string.IsNullOrEmpty(nodeConnectionId)
                   && dataConnections.Any(c => string.Equals(c.Id, nodeConnectionId, StringComparison.Ordinal)
                                               && string.Equals(c.Name, store.ConnectionName, StringComparison.OrdinalIgnoreCase));
        }
        return false; // a host path against a known library
    }

    /// <summary>
    /// The location a file is named by: the library it is under, or the physical folder it is in.
    /// A blank kind means the reference named no library.
    /// </summary>
    private static (string? Kind, string? Folder) FileLocation(QlikLineageRef reference) => reference.Kind switch
    {
        QlikSourceKind.LibFile => (reference.ConnectionName?.ToLowerInvariant(), Dir(reference.Path) ?? ""),
        QlikSourceKind.FilePath => (null, Dir(reference.Path)),
        _ => (null, null)
    };

    /// <summary>
    /// Exact name first, then a case-insensitive match, so differently cased duplicates resolve to
    /// the exact one.
    /// </summary>
    private static QlikTable? ProducerTable(IReadOnlyCollection<QlikTable> tables, string? tableName)
    {
        if (string.IsNullOrEmpty(tableName)) return null;
        return tables.FirstOrDefault(t =>
                   string.Equals(t.TableName, tableName, StringComparison.Ordinal))
               ?? tables.FirstOrDefault(t =>
                   string.Equals(t.TableName, tableName, StringComparison.OrdinalIgnoreCase));
    }

    public int ScriptOnlyFileReads { get; private set; }
    public int ScriptOnlyFileReadsSkipped { get; private set; }

    /// <summary>
    /// Records a file an app's script reads through a folder connection.
    /// </summary>
    public void AddScriptFileRead(QlikApp app, QlikScriptFileSource fileSource, IReadOnlyCollection<QlikDataConnection> dataConnections)
    {
        if (string.IsNullOrEmpty(app.Id) || string.IsNullOrEmpty(fileSource.ConnectionName)
            || QlikSenseOnPremLineage.HasUnresolvedVariable(fileSource.Path))
            return;

        var candidates = dataConnections.Where(c =>
            !string.IsNullOrEmpty(c.Name) && string.Equals(c.Name, fileSource.ConnectionName, StringComparison.OrdinalIgnoreCase)).ToList();
        var connection = candidates.FirstOrDefault();
        // Candidates are matched by name ignoring case, and the first is taken even when several
        // share the name.
        if (connection is null || !IsFolderConnection(connection) || string.IsNullOrEmpty(connection.Id))
        {
            ScriptOnlyFileReadsSkipped++;
            return;
        }
        if (Exclusion.Matches(connection.Name))
        {
            ExcludedAppLoads++;
            return;
        }

        var reference = QlikSenseOnPremLineage.Parse(fileSource.Path, null);
        // Only a library file with a path and a table name is recorded. Other parses return
        // without counting.
        if (reference.Kind != QlikSourceKind.LibFile || string.IsNullOrEmpty(reference.Path) || string.IsNullOrEmpty(reference.Table)) return;

        var referenced = reference;
        var connectionStated = connection.ConnectionString?.Contains("<APP_ID>", StringComparison.OrdinalIgnoreCase) ?? false;
        // A folder that holds the app id resolves to the app's own physical path.
        if (connectionStated)
            referenced = new QlikLineageRef(QlikSourceKind.FilePath, null,
                NormaliseFolderPath(connection.ConnectionString!.Replace("<APP_ID>", app.Id, StringComparison.OrdinalIgnoreCase)) + @"\" + reference.Path.Replace('/', '\\').TrimStart('\\'), null, null, reference.Table);

        var key = QlikSenseOnPremLineage.SourceTableKey(referenced);
        // An unknown library key may still be a file already known by another path. It is reused
        // only for a single-holder stem whose physical path this connection holds. Otherwise the
        // read is skipped. A stem nobody holds falls through to a new node.
        if (!_sources.ContainsKey(key) && !connectionStated)
        {
            var stem = QlikSenseOnPremLineage.FileStemKey(reference.Path);
            if (stem is not null && (_ambiguousStems.Contains(stem) || _fileSourcesByStem.ContainsKey(stem)))
            {
                if (_ambiguousStems.Contains(stem) || !_fileSourcesByStem.TryGetValue(stem, out var candidate) || !ScriptConnectionFits(candidate, connection))
                { ScriptOnlyFileReadsSkipped++; return; }
                key = candidate;
            }
        }
        // A dropped key gets neither a new node nor an edge.
        if (_dropped.Contains(key)) return;

        if (!_sources.ContainsKey(key))
        {
            CreateFileNode(key, referenced, dataConnections);
            // CreateFileNode looks the connection up by ConnectionName, which is null for a
            // substituted physical path, so the id is set here.
            _sources[key].DataConnectionId = connection.Id;
            IndexFileStem(referenced, key);
            ScriptOnlyFileReads++;
        }

        // Every key in _sources has a set in _appsPerSource, so this indexer is defined.
        _appsPerSource[key].Add(app.Id);
        _edges.Add((app.Id, key, HasDataSource));
    }

    /// <summary>
    /// File nodes carry no schema or crosswalk key, and their database comes only from the
    /// connection target.
    /// </summary>
    private void CreateFileNode(string key, QlikLineageRef reference, IReadOnlyCollection<QlikDataConnection> dataConnections)
    {
        var connection = string.IsNullOrEmpty(reference.ConnectionName)
            ? null
            : dataConnections.FirstOrDefault(c => string.Equals(c.Name, reference.ConnectionName, StringComparison.OrdinalIgnoreCase));
        var target = QlikSenseOnPremLineage.ParseConnectionString(connection?.ConnectionString, connection?.ConnectionType);
        _sources[key] = new QlikSourceTable
        {
            Key = key,
            DataConnectionId = connection?.Id,
            Name = reference.QualifiedName,
            SourceKind = reference.Kind.ToString(),
            SourceSystem = target.System,
            SourceHost = target.Host,
            SourceDatabase = target.Database,
            SourceTableName = reference.Table
        };
        _appsPerSource[key] = new HashSet<string>();
    }

    /// <summary>
    /// Lists QVD files whose headers should be read, in ordinal key order for stable output. Each
    /// key is marked as requested before the exclusion check, so excluded or unaddressable keys are
    /// not offered again when the same set is passed back.
    /// </summary>
    public List<QlikQvdHeaderRequest> QvdHeaderRequests(
        IReadOnlyCollection<QlikDataConnection> dataConnections, ISet<string> alreadyRequested, QlikQvdHeaderStats stats)
    {
        var requests = new List<QlikQvdHeaderRequest>();
        foreach (var (key, reference) in _fileRefs.OrderBy(r => r.Key, StringComparer.Ordinal))
        {
            if (!_sources.ContainsKey(key) || alreadyRequested.Contains(key)) continue;
            // Only paths, or table names when the path is null, ending in ".qvd" are requested.
            if (!(reference.Path ?? reference.Table ?? "").EndsWith(".qvd", StringComparison.OrdinalIgnoreCase)) continue;
            alreadyRequested.Add(key);
            if (_dropped.Contains(key) || IsExcluded(reference, dataConnections)) { ExcludedHeaderRequests++; continue; }

            var libPath = LibPathOf(reference, dataConnections);
            // A file with no library path, neither a library reference nor a physical path under a
            // folder connection, cannot be requested.
            if (libPath is null) { stats.Unaddressable++; continue; }

            if (!QlikQvdHeaderReader.IsScriptSafe(libPath)) { stats.UnsafePath++; continue; }

            requests.Add(new QlikQvdHeaderRequest(key, libPath));
        }
        return requests;
    }

    public int HeaderCycleEdgesDropped { get; private set; }

    /// <summary>
    /// Draws edges from a QVD node to the sources its header lists. It returns true if any entry
    /// resolved to another node or if a dead-connection edge was drawn. Edges are staged and only
    /// count when neither committed nor already staged.
    /// </summary>
    public bool AddQvdHeaderLineage(
        QlikQvdHeader header, IReadOnlyCollection<QlikDataConnection> dataConnections, QlikQvdHeaderStats stats)
    {
        if (!_sources.ContainsKey(header.SourceKey)) return false;

        stats.HeadersRead++;
        if (header.Lineage.Count > 0) stats.WithLineage++;
        stats.LineageEntries += header.Lineage.Count;
        // A header that records its own STORE ties its reads to this file. Otherwise, reads from
        // more than one entry cannot be split out.
        var storedByThis = header.Lineage.Any(e => QlikQvdHeaderReader.IsStore(e.Discriminator));
        if (header.Lineage.Count > 0 && !storedByThis) stats.HeadersWithoutStore++;

        var own = QlikQvdHeaderReader.OwnSources(header.Lineage);
        stats.OwnEntries += own.Count;
        var keyCandidates = new List<(int Index, QlikResolvedLoad Parsed)>();
        var deadConnectionCandidates = new List<(int Index, QlikResolvedLoad Parsed)>();
        for (var index = 0; index < own.Count; index++)
            ClassifyHeaderEntry(own[index], index, dataConnections, stats, keyCandidates, deadConnectionCandidates);

        var deadEntries = deadConnectionCandidates.Select(c => c.Index).Distinct().Count();
        // Without an own STORE, two or more distinct entries make the header unsegmentable, and
        // nothing is drawn.
        if (!storedByThis && keyCandidates.Select(c => c.Index).Distinct().Count() > 1)
        {
            stats.Unsegmentable++;
            stats.DeadConnectionAmbiguous += deadEntries;
            return false;
        }

        // Dead-connection entries are drawn when the header records its own store, or when they are
        // the only thing it read.
        var drawDeadConnections = storedByThis || keyCandidates.Count == 0 && deadEntries == 1;
        if (!drawDeadConnections) stats.DeadConnectionAmbiguous += deadEntries;

        var deadConnectionTargets = new HashSet<int>();
        if (drawDeadConnections)
        {
            foreach (var (index, parsed) in deadConnectionCandidates)
            {
                var load = parsed.Reference;
                var key = EnsureHeaderSource(load, dataConnections, stats, null);
                // A dead-connection load that resolves to no node, or to this QVD itself, adds
                // nothing.
                if (key is null || string.Equals(key, header.SourceKey, StringComparison.Ordinal)) continue;
                var edge = (header.SourceKey, key, HasDataSource);
                if (_edges.Contains(edge) || !_headerEdges.Add(edge)) continue;

                stats.Edges++;
                deadConnectionTargets.Add(index);
            }
        }
        stats.DeadConnectionEntriesDrawn += deadConnectionTargets.Count;

        var drew = false;
        var databaseTargets = new HashSet<int>();
        foreach (var (index, parsed) in keyCandidates)
        {
            var load = parsed.Reference;
            if (IsExcluded(load, dataConnections)) { ExcludedHeaderLoads++; continue; }

            var key = EnsureHeaderSource(load, dataConnections, stats, parsed.Inline);
            if (key is null) continue;
            if (string.Equals(key, header.SourceKey, StringComparison.Ordinal))
            { stats.SkippedSelf++; continue; }

            drew = true;
            var edge = (header.SourceKey, key, HasDataSource);
            if (_edges.Contains(edge) || !_headerEdges.Add(edge)) continue;
            stats.Edges++;
            // Database entries are counted once per entry index, even when one entry yields
            // several tables.
            if (load.Kind == QlikSourceKind.LibConnection) databaseTargets.Add(index);
        }
        stats.DatabaseEntriesDrawn += databaseTargets.Count;

        return drew || deadConnectionTargets.Count > 0;
    }

    /// <summary>
    /// Classifies one header entry. Physical paths under a folder connection are first rewritten as
    /// library files. An Unknown entry that matches the dead-connection shape goes to the dead
    /// list. Other non-external entries are counted by shape. External loads are filtered for
    /// variables and non-file paths before they become candidates.
    /// </summary>
    private void ClassifyHeaderEntry(
        QlikQvdLineageEntry entry, int index, IReadOnlyCollection<QlikDataConnection> dataConnections, QlikQvdHeaderStats stats,
        List<(int Index, QlikResolvedLoad Parsed)> candidates,
        List<(int Index, QlikResolvedLoad Parsed)> deadConnectionCandidates)
    {
        var databaseConnections = CachedDatabaseConnections(dataConnections);

        var loads = ResolveLoad(AsLibReference(QlikSenseOnPremLineage.Parse(entry.Discriminator, entry.Statement), dataConnections),
            entry.Discriminator, entry.Statement, databaseConnections);

        if (loads[0].Reference.Kind == QlikSourceKind.Unknown)
        {
            var deadConnection = DeadConnectionLoads(entry.Discriminator, entry.Statement, dataConnections);
            if (deadConnection is not null)
            {
                stats.DeadConnectionEntries++;
                // An entry with no schema is still counted as a dead-connection entry, but it
                // contributes no loads.
                if (deadConnection.Count == 0) stats.DeadConnectionWithoutSchema++;
                deadConnectionCandidates.AddRange(deadConnection.Select(load => (index, load)));
                return;
            }
        }

        if (!loads[0].Reference.IsExternal)
        {
            stats.SkippedNotExternal++;
            if (loads[0].Reference.Kind == QlikSourceKind.Unknown)
                stats.AddUnknownShape(QlikSenseOnPremProcessor.Shape(entry.Discriminator),
                    !string.IsNullOrWhiteSpace(entry.Statement));
            return;
        }

        foreach (var resolved in loads)
        {
            var reference = resolved.Reference;
            if (HasUnresolvedVariable(resolved)) { stats.SkippedUnresolvedVariable++; continue; }
            if (reference.Kind == QlikSourceKind.FilePath && !LooksLikeFile(reference.Path))
            { stats.SkippedNotAFile++; continue; }
            candidates.Add((index, resolved));
        }
    }

    /// <summary>
    /// Returns null when the entry is not a dead connection: no statement, no candidate, a name
    /// without the expected shape, a name that is still a known connection, or no table. If any
    /// table lacks a schema it returns an empty list, so the entry contributes all of its tables or
    /// none.
    /// </summary>
    internal static List<QlikResolvedLoad>? DeadConnectionLoads(string? discriminator, string? statement, IReadOnlyCollection<QlikDataConnection> dataConnections)
    {
        var candidate = QlikSenseOnPremLineage.ConnectionNameCandidate(discriminator);
        if (string.IsNullOrWhiteSpace(statement)
            || candidate is null
            || !ConnectionNameShape.IsMatch(candidate)
            || dataConnections.Any(c => string.Equals(c.Name, candidate, StringComparison.OrdinalIgnoreCase)))
            return null;

        var tables = QlikSenseOnPremLineage.AllTablesOf(statement);
        if (tables.Count == 0) return null;
        return tables.Any(t => string.IsNullOrEmpty(t.Schema))
            ? []
            : tables.Select(t => new QlikResolvedLoad(
                  new QlikLineageRef(QlikSourceKind.LibConnection, null, null, t.Database, t.Schema, t.Table), null)).ToList();
    }

    /// <summary>
    /// Shape of a connection name such as a name, a space, then a parenthesised part that contains
    /// an underscore. Only names of this shape are treated as dead connections.
    /// </summary>
    private static readonly Regex ConnectionNameShape = new(
        "^[\\p{L}\\p{N}_][\\p{L}\\p{N}_ .\\-]{0,126} \\([\\p{L}\\p{N}.\\-]+_[\\p{L}\\p{N}_.\\-]+\\)$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Draws the loads of one QVD node's producer script, matched against the loads its header records.
    /// </summary>
    public void AddProducerScriptLineage(
        QlikQvdHeader header, QlikScriptFeedAnalysis script, IReadOnlyCollection<QlikDataConnection> dataConnections, QlikProducerScriptStats stats)
    {
        if (!_sources.ContainsKey(header.SourceKey)) return;

        var written = script.Stores.Where(store =>
        {
            var parsed = QlikSenseOnPremLineage.Parse(store.Path, null);
            return parsed is { Kind: QlikSourceKind.FilePath or QlikSourceKind.LibFile }
                   && string.Equals(MatchFileNode(parsed, dataConnections), header.SourceKey, StringComparison.Ordinal);
        }).ToList();
        if (written.Count == 0)
        {
            stats.UnmatchedStores++;
            return;
        }

        // The first refusal found on any matching store refuses the node.
        if (written.FirstOrDefault(s => s.Refusal is not null)?.Refusal is { } refusal)
        {
            stats.RefuseStore(refusal);
            return;
        }

        var feeds = written[0].Feeds.ToHashSet();
        if (written.Skip(1).Any(s => !feeds.SetEquals(s.Feeds)))
        {
            stats.AmbiguousStores++;
            return;
        }

        var databaseConnections = CachedDatabaseConnections(dataConnections);
        var loads = new List<QlikResolvedLoad>();
        // An entry only partly usable is stored as null. LoadOrderAgrees treats a null entry as a
        // wildcard that matches any required load.
        var headerOrder = new List<List<QlikResolvedLoad>?>();
        foreach (var entry in header.Lineage.Where(e => !QlikQvdHeaderReader.IsStore(e.Discriminator)))
        {
            var resolved = ResolveLoad(AsLibReference(QlikSenseOnPremLineage.Parse(entry.Discriminator, entry.Statement), dataConnections),
                entry.Discriminator, entry.Statement, databaseConnections);
            if (!resolved[0].Reference.IsExternal) continue;

            var usable = resolved.Where(load => !HasUnresolvedVariable(load)
                                                && (load.Reference.Kind != QlikSourceKind.FilePath || LooksLikeFile(load.Reference.Path))).ToList();
            headerOrder.Add(usable.Count == resolved.Count ? usable : null);
            loads.AddRange(usable);
        }

        var pairedTableless = new HashSet<int>();
        // Only script loads before the last matching STORE are compared, so later loads do not
        // affect the order check.
        if (!LoadOrderAgrees(script.Loads.Take(written[^1].LoadsBefore).ToList(), headerOrder, dataConnections, pairedTableless))
        {
            stats.OrderDisagreements++;
            return;
        }

        // Header loads paired with tableless script loads are set aside rather than matched.
        var tableless = pairedTableless.SelectMany(i => headerOrder[i]!).ToHashSet();
        var headerRefs = loads.Select(l => l.Reference).ToList();
        var matched = new List<(QlikResolvedLoad Load, List<QlikLineageRef> Feeds)>();
        var headerOnly = 0;
        foreach (var load in loads)
        {
            if (tableless.Contains(load)) { stats.TablelessRead++; continue; }

            var reference = load.Reference;
            // Verdicts are ranked: any Yes wins, then an ambiguous connection, then an ambiguous
            // file name. A match against any script source marks the load as reading another
            // table, and the remaining case is header-only.
            var verdicts = feeds.Select(f => (Feed: f, Match: MatchScriptSource(f, reference, script, headerRefs, dataConnections))).ToList();
            var confirmed = verdicts.Where(v => v.Match == ScriptMatch.Yes).Select(v => v.Feed).ToList();
            if (confirmed.Count > 0)
                matched.Add((load, confirmed));
            else if (verdicts.Any(v => v.Match == ScriptMatch.AmbiguousConnection))
                stats.AmbiguousConnection++;
            else if (verdicts.Any(v => v.Match == ScriptMatch.AmbiguousFileName))
                stats.AmbiguousFileName++;
            else if (script.AllSources.Any(f => MatchScriptSource(f, reference, script, headerRefs, dataConnections) != ScriptMatch.No))
                stats.HeaderOtherTable++;
            else
                headerOnly++;
        }

        stats.HeaderOnly += headerOnly;
        if (headerOnly > 0)
        {
            stats.HeaderOnlyRefused++;
            return;
        }

        var confirmedFeeds = new HashSet<QlikLineageRef>();
        // Local stats collect node creation and key collisions, and only those two counts are
        // copied out.
        var nodeStats = new QlikQvdHeaderStats();
        var drawn = 0;
        foreach (var (load, matchedFeeds) in matched)
        {
            var reference = load.Reference;
            confirmedFeeds.UnionWith(matchedFeeds);
            if (IsExcluded(reference, dataConnections)) { ExcludedHeaderLoads++; continue; }

            var key = EnsureHeaderSource(reference, dataConnections, nodeStats, load.Inline);
            if (key is null || string.Equals(key, header.SourceKey, StringComparison.Ordinal)) continue;
            var edge = (header.SourceKey, key, HasDataSource);
            if (!_edges.Contains(edge) && _headerEdges.Add(edge)) drawn++;
        }

        stats.EdgesDrawn += drawn;
        stats.NewSourceNodes += nodeStats.NewSourceNodes;
        stats.KeyCollisions += nodeStats.SkippedKeyCollision;
        // Feeds that no header load confirmed are counted as script-only.
        stats.ScriptOnly += feeds.Count(f => !confirmedFeeds.Contains(f));
        if (drawn > 0) stats.QvdsSegmented++;
    }

    /// <summary>
    /// Walks the script loads against the header entries in order. An optional load consumes the
    /// next entry only if that entry is tableless and matches. A required load needs an entry, and
    /// it must match unless the load is unresolved or the entry is null. Script [optional A, B]
    /// against header [B] gives true, since A is skipped and B matches.
    /// </summary>
    private bool LoadOrderAgrees(
        IReadOnlyList<QlikScriptLoad> walk, IReadOnlyList<List<QlikResolvedLoad>?> header,
        IReadOnlyCollection<QlikDataConnection> dataConnections, ISet<int> pairedTableless)
    {
        static bool IsTableless(List<QlikResolvedLoad> entry) =>
            entry.All(l => l.Reference.Kind == QlikSourceKind.LibConnection && string.IsNullOrEmpty(l.Reference.Table));

        bool Matches(QlikScriptLoad load, List<QlikResolvedLoad> entry) =>
            load.Refs.Count == entry.Count
            && load.Refs.Select((r, k) => SameLoad(r, entry[k].Reference, dataConnections)).All(same => same);

        var position = 0;
        foreach (var load in walk)
        {
            if (load.Optional)
            {
                if (position < header.Count && header[position] is { } optional && IsTableless(optional) && Matches(load, optional))
                    pairedTableless.Add(position++);
                continue;
            }

            if (position >= header.Count) return false;
            if (!load.Unresolved && header[position] is { } entry)
            {
                if (!Matches(load, entry)) return false;
                if (IsTableless(entry)) pairedTableless.Add(position);
            }
            position++;
        }
        return position == header.Count;
    }

    /// <summary>
    /// Lenient equality for the order check. Non-file loads must match on table, schema and
    /// database, and on connection name only when both give one. Files need the same stem, then the
    /// same absolute path when both have one. A library reference against a physical reference, or
    /// an unknown folder, counts as the same.
    /// </summary>
    private bool SameLoad(QlikLineageRef scripted, QlikLineageRef header, IReadOnlyCollection<QlikDataConnection> dataConnections)
    {
        static bool IsFile(QlikLineageRef r) => r.Kind is QlikSourceKind.FilePath or QlikSourceKind.LibFile;

        if (IsFile(scripted) != IsFile(header)) return false;
        if (!IsFile(scripted))
            return scripted.Kind == QlikSourceKind.LibConnection && header.Kind == QlikSourceKind.LibConnection
                   && SameName(scripted.Table, header.Table) && SameName(scripted.Schema, header.Schema)
                   && SameName(scripted.Database, header.Database)
                   && (string.IsNullOrEmpty(scripted.ConnectionName) || string.IsNullOrEmpty(header.ConnectionName)
                       || SameName(scripted.ConnectionName, header.ConnectionName));

        if (QlikSenseOnPremLineage.FileStemKey(scripted.Path ?? scripted.Table) != QlikSenseOnPremLineage.FileStemKey(header.Path ?? header.Table))
            return false;

        if (AbsolutePath(scripted, dataConnections) is { } scriptedPath && AbsolutePath(header, dataConnections) is { } headerPath)
            return string.Equals(scriptedPath, headerPath, StringComparison.OrdinalIgnoreCase);

        var scriptedLocation = FileLocation(scripted);
        var headerLocation = FileLocation(header);
        if (scriptedLocation.Kind is null || headerLocation.Kind is null)
            return scriptedLocation.Kind is not null || headerLocation.Kind is not null
                   || scriptedLocation.Folder is null || headerLocation.Folder is null
                   || scriptedLocation.Folder == headerLocation.Folder;
        return scriptedLocation == headerLocation;
    }

    /// <summary>
    /// Stricter matching that also reports ambiguity. Without connection names on both sides, a
    /// library table is accepted only when exactly one source in the script and exactly one in the
    /// header share its schema and table. For files with no comparable location, the stem must be
    /// unique on both sides in the same way.
    /// </summary>
    private ScriptMatch MatchScriptSource(
        QlikLineageRef scripted, QlikLineageRef header, QlikScriptFeedAnalysis script,
        IReadOnlyCollection<QlikLineageRef> headerRefs, IReadOnlyCollection<QlikDataConnection> dataConnections)
    {
        if (IsFileReference(scripted) != IsFileReference(header)) return ScriptMatch.No;

        if (!IsFileReference(scripted))
        {
            if (scripted.Kind != QlikSourceKind.LibConnection || header.Kind != QlikSourceKind.LibConnection
                || string.IsNullOrEmpty(scripted.Table)
                || !SameText(scripted.Table, header.Table) || !SameText(scripted.Schema, header.Schema)
                || !SameText(scripted.Database, header.Database))
                return ScriptMatch.No;

            if (!string.IsNullOrEmpty(scripted.ConnectionName) && !string.IsNullOrEmpty(header.ConnectionName))
                return SameText(scripted.ConnectionName, header.ConnectionName) ? ScriptMatch.Yes : ScriptMatch.No;

            bool SameTable(QlikLineageRef r) =>
                r.Kind == QlikSourceKind.LibConnection && SameText(r.Table, scripted.Table) && SameText(r.Schema, scripted.Schema);
            return script.AllSources.Count(SameTable) != 1 || headerRefs.Count(SameTable) != 1
                ? ScriptMatch.AmbiguousConnection
                : ScriptMatch.Yes;
        }

        var stem = QlikSenseOnPremLineage.FileStemKey(scripted.Path ?? scripted.Table);
        if (stem is null || stem != QlikSenseOnPremLineage.FileStemKey(header.Path ?? header.Table)) return ScriptMatch.No;

        if (AbsolutePath(scripted, dataConnections) is { } scriptedPath && AbsolutePath(header, dataConnections) is { } headerPath)
            return string.Equals(scriptedPath, headerPath, StringComparison.OrdinalIgnoreCase) ? ScriptMatch.Yes : ScriptMatch.No;

        var scriptedLocation = FileLocation(scripted);
        var headerLocation = FileLocation(header);
        if (scriptedLocation.Kind is not null && headerLocation.Kind is not null)
            return scriptedLocation == headerLocation ? ScriptMatch.Yes : ScriptMatch.No;
        if (scriptedLocation.Kind is null && headerLocation.Kind is null && scriptedLocation.Folder is not null && headerLocation.Folder is not null)
            return scriptedLocation.Folder == headerLocation.Folder ? ScriptMatch.Yes : ScriptMatch.No;

        bool SameStem(QlikLineageRef r) =>
            IsFileReference(r) && QlikSenseOnPremLineage.FileStemKey(r.Path ?? r.Table) == stem;
        return script.AllSources.Count(SameStem) != 1 || headerRefs.Count(SameStem) != 1
            ? ScriptMatch.AmbiguousFileName
            : ScriptMatch.Yes;
    }

    public int WriterAppCycleEdgesDropped { get; private set; }

    public bool HoldsSource(string key) => _sources.ContainsKey(key);

    /// <summary>
    /// Source nodes with an edge to another source node, counting both committed edges and staged
    /// header edges.
    /// </summary>
    public HashSet<string> FilesWithUpstream() =>
        _edges.Concat(_headerEdges)
            .Where(e => _sources.ContainsKey(e.From) && _sources.ContainsKey(e.To))
            .Select(e => e.From)
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Links a QVD to the app that wrote it, unless a placed STORE already records that app. When
    /// drawSources is true, it also stages edges from the app to each source the header lists,
    /// including dead-connection loads, in entry order.
    /// </summary>
    public void AddWriterAppLineage(
        QlikQvdHeader header, string writerAppId, bool drawSources,
        IReadOnlyCollection<QlikDataConnection> dataConnections, QlikWriterAppStats stats)
    {
        if (!_sources.ContainsKey(header.SourceKey)) return;

        if (_storedBy.Contains((header.SourceKey, writerAppId)))
        {
            stats.StoreAlreadyPlaced++;
        }
        else
        {
            var edge = (header.SourceKey, writerAppId, HasDataSource);
            if (!_edges.Contains(edge) && _writerAppEdges.Add(edge)) stats.QvdToAppEdges++;
        }

        if (!drawSources) return;

        var entries = header.Lineage.Where(e => !QlikQvdHeaderReader.IsStore(e.Discriminator)).ToList();
        var entryStats = new QlikQvdHeaderStats();
        var candidates = new List<(int Index, QlikResolvedLoad Parsed)>();
        var deadConnectionCandidates = new List<(int Index, QlikResolvedLoad Parsed)>();
        for (var index = 0; index < entries.Count; index++)
            ClassifyHeaderEntry(entries[index], index, dataConnections, entryStats, candidates, deadConnectionCandidates);

        foreach (var (_, load) in candidates.Concat(deadConnectionCandidates).OrderBy(c => c.Index))
        {
            if (IsExcluded(load.Reference, dataConnections)) { ExcludedWriterAppSources++; continue; }

            var key = EnsureHeaderSource(load.Reference, dataConnections, entryStats, load.Inline);
            if (key is null) continue;
            if (string.Equals(key, header.SourceKey, StringComparison.Ordinal)) { entryStats.SkippedSelf++; continue; }

            var edge = (writerAppId, key, HasDataSource);
            if (!_edges.Contains(edge) && _writerAppEdges.Add(edge)) stats.AppToSourceEdges++;
        }

        stats.EntriesNotExternal += entryStats.SkippedNotExternal;
        stats.EntriesUnresolvedVariable += entryStats.SkippedUnresolvedVariable;
        stats.EntriesNotAFile += entryStats.SkippedNotAFile;
        stats.EntriesSelf += entryStats.SkippedSelf;
        stats.EntriesDeadWithoutSchema += entryStats.DeadConnectionWithoutSchema;
        stats.KeyCollisions += entryStats.SkippedKeyCollision;
        stats.NewSourceNodes += entryStats.NewSourceNodes;
    }

    /// <summary>
    /// Finds or creates the node for a header or script load and returns null when the load is
    /// excluded, has no table, or resolves to a dropped file. A file may join an existing file node
    /// by location. A file whose key is already held by a different file is refused as a collision.
    /// </summary>
    private string? EnsureHeaderSource(
        QlikLineageRef reference, IReadOnlyCollection<QlikDataConnection> dataConnections, QlikQvdHeaderStats stats,
        QlikConnectionTarget? inline = null)
    {
        if (IsExcluded(reference, dataConnections)) return null;
        if (!NamesASource(reference)) { TablelessLoads++; return null; }

        var isFile = reference.Kind is QlikSourceKind.FilePath or QlikSourceKind.LibFile;
        // Stem and location matching runs before the key lookup, so the same file named by a
        // library and by a physical path maps to one node.
        if (isFile && MatchFileNode(reference, dataConnections) is { } matched)
            return _dropped.Contains(matched) ? null : matched;

        var key = QlikSenseOnPremLineage.SourceTableKey(reference);
        if (_sources.ContainsKey(key))
        {
            if (isFile && _fileRefs.ContainsKey(key) && !SameFile(reference, key, dataConnections))
            {
                stats.SkippedKeyCollision++;
                return null;
            }
            // For an existing database node, only target conflicts are recorded, and its
            // attributes stay as first set.
            if (!isFile) NoteTargetConflict(_sources[key], reference, inline ?? TargetOf(reference, dataConnections));
            return key;
        }

        if (isFile)
        {
            CreateFileNode(key, reference, dataConnections);
            IndexFileStem(reference, key);
        }
        else
        {
            var connection = ConnectionOf(reference, dataConnections);
            var target = inline ?? TargetOf(reference, dataConnections);
            _sources[key] = new QlikSourceTable
            {
                Key = key,
                DataConnectionId = connection?.Id,
                Name = reference.QualifiedName,
                SourceKind = reference.Kind.ToString(),
                SourceSystem = target.System,
                SourceHost = target.Host,
                SourceDatabase = reference.Database ?? target.Database,
                SourceSchema = reference.Schema,
                SourceTableName = reference.Table,
                CrosswalkKey = QlikSenseOnPremLineage.CrosswalkKey(reference.Database ?? target.IdentityDatabase, reference.Schema, reference.Table)
            };
            _appsPerSource[key] = new HashSet<string>();
            NoteAliasDatabase(key, reference, target);
            // TryAdd keeps the first key for each pair, as Annotate does.
            if (!string.IsNullOrEmpty(reference.ConnectionName) && !string.IsNullOrEmpty(reference.Table))
                _sourcesByName.TryAdd((reference.ConnectionName, reference.Table), key);
        }

        stats.NewSourceNodes++;
        return key;
    }

    private static QlikDataConnection? ConnectionOf(QlikLineageRef reference, IReadOnlyCollection<QlikDataConnection> dataConnections) =>
        string.IsNullOrEmpty(reference.ConnectionName)
            ? null
            : dataConnections.FirstOrDefault(c => string.Equals(c.Name, reference.ConnectionName, StringComparison.OrdinalIgnoreCase));

    private static QlikConnectionTarget TargetOf(QlikLineageRef reference, IReadOnlyCollection<QlikDataConnection> dataConnections)
    {
        var connection = ConnectionOf(reference, dataConnections);
        return QlikSenseOnPremLineage.ParseConnectionString(connection?.ConnectionString, connection?.ConnectionType);
    }

    /// <summary>
    /// Among held keys with the same stem, the first one (in ordinal order) with the same absolute
    /// path wins. Otherwise a match needs a single held key that is the same file.
    /// </summary>
    private string? MatchFileNode(QlikLineageRef reference, IReadOnlyCollection<QlikDataConnection> dataConnections)
    {
        var stemKey = QlikSenseOnPremLineage.FileStemKey(reference.Path ?? reference.Table);
        if (stemKey is null || !_fileKeysByStem.TryGetValue(stemKey, out var keys)) return null;

        var held = keys.Where(_sources.ContainsKey).ToList();
        if (held.Count == 0) return null;

        var here = AbsolutePath(reference, dataConnections);
        if (here is not null)
        {
            var samePath = held
                .Where(k => _fileRefs.TryGetValue(k, out var other)
                            && AbsolutePath(other, dataConnections) is { } there
                            && string.Equals(here, there, StringComparison.OrdinalIgnoreCase))
                .OrderBy(k => k, StringComparer.Ordinal)
                .FirstOrDefault();
            if (samePath is not null) return samePath;
        }

        return held.Count == 1 && SameFile(reference, held[0], dataConnections) ? held[0] : null;
    }

    private void MergeHeaderEdges() => HeaderCycleEdgesDropped += MergeInferredEdges(_headerEdges);

    private void MergeWriterAppEdges() => WriterAppCycleEdgesDropped += MergeInferredEdges(_writerAppEdges);

    /// <summary>
    /// Moves staged edges into the graph in a stable order, skipping any that would close a cycle.
    /// Returns the number skipped.
    /// </summary>
    private int MergeInferredEdges(HashSet<(string From, string To, string Relation)> staged)
    {
        if (staged.Count == 0) return 0;

        var adjacency = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        void Link(string from, string to)
        {
            if (!adjacency.TryGetValue(from, out var targets)) adjacency[from] = targets = [];
            targets.Add(to);
        }

        // The adjacency starts from the committed edges and grows as staged edges are accepted, so
        // a later staged edge cannot close a cycle through an earlier one.
        foreach (var (from, to, _) in _edges) Link(from, to);

        var dropped = 0;
        foreach (var edge in staged.OrderBy(e => e.From, StringComparer.Ordinal).ThenBy(e => e.To, StringComparer.Ordinal))
        {
            if (Reaches(adjacency, edge.To, edge.From)) dropped++;
            else if (_edges.Add(edge)) Link(edge.From, edge.To);
        }
        staged.Clear();
        return dropped;
    }

    /// <summary>
    /// Iterative depth-first search over the adjacency, with a seen set so shared descendants are
    /// visited once.
    /// </summary>
    private static bool Reaches(Dictionary<string, List<string>> adjacency, string start, string target)
    {
        if (string.Equals(start, target, StringComparison.Ordinal)) return true;

        var seen = new HashSet<string>(StringComparer.Ordinal) { start };
        var pending = new Stack<string>();
        pending.Push(start);
        while (pending.Count > 0)
        {
            foreach (var next in adjacency.GetValueOrDefault(pending.Pop()) ?? new List<string>())
            {
                if (string.Equals(next, target, StringComparison.Ordinal)) return true;
                if (seen.Add(next)) pending.Push(next);
            }
        }
        return false;
    }

    /// <summary>
    /// Absolute paths decide when both can be built. Otherwise the location rules of SameLocation
    /// decide.
    /// </summary>
    private bool SameFile(QlikLineageRef reference, string existingKey, IReadOnlyCollection<QlikDataConnection> dataConnections)
    {
        if (_fileRefs.TryGetValue(existingKey, out var existing)
            && AbsolutePath(reference, dataConnections) is { } here
            && AbsolutePath(existing, dataConnections) is { } there)
            return string.Equals(here, there, StringComparison.OrdinalIgnoreCase);
        return SameLocation(reference, existingKey, dataConnections);
    }

    /// <summary>
    /// A rooted physical path is returned with forward slashes turned into backslashes. A library
    /// path is joined under its folder connection's string. Folder "\\srv\share\" with "data/x.qvd"
    /// gives "\\srv\share\data\x.qvd". Relative physical paths and libraries without a folder
    /// connection give null.
    /// </summary>
    private static string? AbsolutePath(QlikLineageRef reference, IReadOnlyCollection<QlikDataConnection> dataConnections)
    {
        if (string.IsNullOrEmpty(reference.Path)) return null;
        if (reference.Kind == QlikSourceKind.FilePath)
            return IsRooted(reference.Path) ? reference.Path.Trim().Replace('/', '\\') : null;
        if (reference.Kind != QlikSourceKind.LibFile || string.IsNullOrEmpty(reference.ConnectionName)) return null;

        var folder = dataConnections.FirstOrDefault(c =>
            string.Equals(c.Name, reference.ConnectionName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(c.ConnectionType, "folder", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(c.ConnectionString));
        return folder is null
            ? null
            : folder.ConnectionString!.Trim().Replace('/', '\\').TrimEnd('\\') + @"\" + reference.Path.Replace('/', '\\').TrimStart('\\');
    }

    /// <summary>
    /// Rooted means UNC, a leading slash of either kind, or a drive letter followed by a separator.
    /// "C:data" is not rooted.
    /// </summary>
    private static bool IsRooted(string path)
    {
        var trimmed = path.Trim();
        return trimmed.StartsWith(@"\\", StringComparison.Ordinal)
               || trimmed.StartsWith("//", StringComparison.Ordinal)
               || trimmed.StartsWith('/')
               || trimmed.StartsWith('\\')
               || (trimmed.Length >= 3 && char.IsAsciiLetter(trimmed[0]) && trimmed[1] == ':' && (trimmed[2] is '/' or '\\'));
    }

    /// <summary>
    /// A physical path under a folder connection is rewritten as a library file, so header entries
    /// compare in the same form scripts use.
    /// </summary>
    private static QlikLineageRef AsLibReference(QlikLineageRef reference, IReadOnlyCollection<QlikDataConnection> dataConnections)
    {
        if (reference.Kind != QlikSourceKind.FilePath || string.IsNullOrEmpty(reference.Path)) return reference;

        // A path held by a placeholder folder stays a path.
        if (HoldingFolderConnection(NormaliseFolderPath(reference.Path), dataConnections, true) is { } holder
            && holder.Connection.ConnectionString!.Contains('<'))
            return reference;

        return PlaceUnderFolderConnection(reference.Path, dataConnections) is { } placed
            ? reference with { Kind = QlikSourceKind.LibFile, ConnectionName = placed.Connection, Path = placed.Path }
            : reference;
    }

    private static string? LibPathOf(QlikLineageRef reference, IReadOnlyCollection<QlikDataConnection> dataConnections)
    {
        switch (reference.Kind)
        {
            case QlikSourceKind.LibFile when !string.IsNullOrEmpty(reference.ConnectionName) && !string.IsNullOrEmpty(reference.Path):
                return "lib://" + reference.ConnectionName + "/" + reference.Path!.Replace('\\', '/').TrimStart('/');
            case QlikSourceKind.FilePath when !string.IsNullOrEmpty(reference.Path):
                return PlaceUnderFolderConnection(reference.Path!, dataConnections) is { } placed
                    ? "lib://" + placed.Connection + "/" + placed.Path
                    : null;
        }
        return null;
    }

    /// <summary>
    /// Placeholder folders are not considered here. Substring(holder.Length + 1) skips the
    /// separator that follows the folder.
    /// </summary>
    internal static (string Connection, string Path)? PlaceUnderFolderConnection(string path, IReadOnlyCollection<QlikDataConnection> dataConnections)
    {
        var file = NormaliseFolderPath(path);
        if (HoldingFolderConnection(file, dataConnections, false) is not { } holder) return null;
        return (holder.Connection.Name!, file.Substring(holder.Length + 1).Replace('\\', '/'));
    }

    /// <summary>
    /// Trims whitespace, turns forward slashes into backslashes and drops trailing backslashes, so
    /// folder and file compare in one form.
    /// </summary>
    private static string NormaliseFolderPath(string value) => value.Trim().Replace('/', '\\').TrimEnd('\\');

    private static bool IsFolderConnection(QlikDataConnection connection) =>
        string.Equals(connection.ConnectionType, "folder", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The deepest folder connection holding the file; a shared connection wins over a personal one.
    /// </summary>
    private static (QlikDataConnection Connection, int Length)? HoldingFolderConnection(
        string file, IReadOnlyCollection<QlikDataConnection> dataConnections, bool placeholders)
    {
        QlikDataConnection? best = null;
        var bestLength = -1;
        foreach (var connection in dataConnections)
        {
            if (string.IsNullOrEmpty(connection.Name) || string.IsNullOrWhiteSpace(connection.ConnectionString) || !IsFolderConnection(connection))
                continue;

            var length = HeldLength(NormaliseFolderPath(connection.ConnectionString), file, placeholders);
            if (length < 0) continue;

            if (best is not null && best.IsPersonal != connection.IsPersonal)
            {
                if (connection.IsPersonal) continue;
            }
            else if (length <= bestLength)
            {
                continue;
            }

            bestLength = length;
            best = connection;
        }
        return best is null ? null : (best, bestLength);
    }

    /// <summary>
    /// Returns the length of the file's prefix the folder holds, or -1. Without placeholders, the
    /// folder must be a prefix followed by '\' and at least one more character. "D:\QVD" holds
    /// "D:\QVD\x.qvd" at 6 but not "D:\QVDX\a".
    /// </summary>
    private static int HeldLength(string folder, string file, bool placeholders)
    {
        if (!placeholders || !folder.Contains('<'))
            return file.Length <= folder.Length + 1 || file[folder.Length] != '\\' || !file.StartsWith(folder, StringComparison.OrdinalIgnoreCase)
                ? -1
                : folder.Length;

        // With placeholders, the folder is matched segment by segment, and a "<...>" segment
        // matches any non-empty part. Folder "D:\Apps\<APP_ID>" against "D:\Apps\abc\x.qvd"
        // returns 11, the length of "D:\Apps\abc".
        var start = 0;
        foreach (var segment in folder.Split('\\'))
        {
            var end = file.IndexOf('\\', start);
            if (end < 0) return -1;

            var part = file.Substring(start, end - start);
            var matches = segment.Length > 2 && segment[0] == '<' && segment[^1] == '>'
                ? part.Length > 0
                : string.Equals(segment, part, StringComparison.OrdinalIgnoreCase);
            if (!matches) return -1;

            start = end + 1;
        }
        return file.Length <= start ? -1 : start - 1;
    }

    /// <summary>
    /// True for a rooted path without '=' or ';' whose first segment holds ':' only as a drive
    /// letter and whose last segment has a dot neither first nor last. "\\srv\share\x.qvd" passes.
    /// "D:\data\README" and "/x/.hidden" fail.
    /// </summary>
    internal static bool LooksLikeFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(new[] { '=', ';' }) >= 0 || !IsRooted(path)) return false;

        var segments = path.Split(new[] { '/', '\\' }).Where(s => s.Length > 0).ToList();
        if (segments.Count > 0 && segments[0].Contains(':')
            && (segments[0].Length != 2 || !char.IsAsciiLetter(segments[0][0])))
            return false;

        var last = segments.LastOrDefault();
        if (string.IsNullOrEmpty(last)) return false;
        var dot = last.LastIndexOf('.');
        return dot > 0 && dot < last.Length - 1;
    }

    /// <summary>
    /// Records a SQL table an app's script reads and returns true only when the node is new. Unlike
    /// Annotate, it overwrites the (connection, table) entry and stores "" for a missing connection
    /// name. It counts as a resolved load even when the node already existed.
    /// </summary>
    public bool AddScriptSource(QlikApp app, QlikScriptSqlSource source, IReadOnlyCollection<QlikDataConnection> dataConnections)
    {
        if (string.IsNullOrEmpty(app.Id) || string.IsNullOrEmpty(source.Table)
            || QlikSenseOnPremLineage.HasUnresolvedVariable($"{source.ConnectionName}|{source.Database}|{source.Schema}|{source.Table}"))
            return false;
        if (Exclusion.Matches(source.ConnectionName)) { ExcludedAppLoads++; return false; }

        var connection = dataConnections.FirstOrDefault(c =>
            !string.IsNullOrEmpty(c.Name) && string.Equals(c.Name, source.ConnectionName, StringComparison.OrdinalIgnoreCase));
        var target = QlikSenseOnPremLineage.ParseConnectionString(connection?.ConnectionString, connection?.ConnectionType);
        var reference = new QlikLineageRef(QlikSourceKind.LibConnection, source.ConnectionName, null, source.Database, source.Schema, source.Table);
        var key = QlikSenseOnPremLineage.SourceTableKey(reference);

        var created = false;
        if (!_sources.TryGetValue(key, out var node))
        {
            node = new QlikSourceTable
            {
                Key = key,
                DataConnectionId = connection?.Id,
                Name = reference.QualifiedName,
                SourceKind = nameof(QlikSourceKind.LibConnection),
                SourceSystem = target.System,
                SourceHost = target.Host,
                SourceDatabase = source.Database ?? target.Database,
                SourceSchema = source.Schema,
                SourceTableName = source.Table,
                CrosswalkKey = QlikSenseOnPremLineage.CrosswalkKey(source.Database ?? target.IdentityDatabase, source.Schema, source.Table)
            };
            _sources[key] = node;
            _appsPerSource[key] = new HashSet<string>();
            _sourcesByName[(source.ConnectionName ?? "", source.Table)] = key;
            NoteAliasDatabase(key, reference, target);
            created = true;
        }
        else
        {
            NoteTargetConflict(node, reference, target);
        }

        _appsPerSource[key].Add(app.Id);
        _edges.Add((app.Id, key, HasDataSource));
        ResolvedLoads++;
        return created;
    }

    /// <summary>
    /// Gives a connectionless file node the connection its script read it through, but only for an
    /// unambiguous stem. An excluded connection drops the node unless its physical path sits under
    /// a folder connection, in which case PlaceFileSourcesByPath handles it.
    /// </summary>
    public bool EnrichFileSource(QlikScriptFileSource fileSource, IReadOnlyCollection<QlikDataConnection> dataConnections)
    {
        if (string.IsNullOrEmpty(fileSource.ConnectionName)) return false;

        var stemKey = QlikSenseOnPremLineage.FileStemKey(fileSource.Path);
        if (stemKey is null || _ambiguousStems.Contains(stemKey) || !_fileSourcesByStem.TryGetValue(stemKey, out var key)) return false;

        var source = _sources[key];
        if (!string.IsNullOrEmpty(source.DataConnectionId) || _dropped.Contains(key)) return false;

        if (Exclusion.Matches(fileSource.ConnectionName))
        {
            ExcludedAppLoads++;
            // A path a folder connection holds is left to the placement by path.
            if (!(_fileRefs.TryGetValue(key, out var reference) && reference.Kind == QlikSourceKind.FilePath
                  && !string.IsNullOrEmpty(reference.Path)
                  && PlaceUnderFolderConnection(reference.Path, dataConnections) is not null))
                _dropped.Add(key);
            return false;
        }

        var connection = dataConnections.FirstOrDefault(c =>
            !string.IsNullOrEmpty(c.Name) && string.Equals(c.Name, fileSource.ConnectionName, StringComparison.OrdinalIgnoreCase));
        if (connection is null) return false;

        if (!ScriptConnectionFits(key, connection))
        {
            ScriptConnectionsNotHoldingPath++;
            return false;
        }

        source.DataConnectionId = connection.Id;
        // The system is filled only if empty, so a system already known is kept.
        source.SourceSystem ??= QlikSenseOnPremLineage.ParseConnectionString(connection.ConnectionString, connection.ConnectionType).System;
        return true;
    }

    public int ScriptConnectionsNotHoldingPath { get; private set; }

    public int FileSourcesPlacedByPath { get; private set; }
    public int FileSourcesInExcludedFolder { get; private set; }

    /// <summary>
    /// Only rooted physical references have a path that a folder connection can be checked against.
    /// </summary>
    private string? PhysicalPathOf(string key)
    {
        if (!_fileRefs.TryGetValue(key, out var reference) || reference.Kind != QlikSourceKind.FilePath
            || string.IsNullOrEmpty(reference.Path) || !IsRooted(reference.Path)) return null;
        return reference.Path;
    }

    /// <summary>
    /// Files with no physical path accept any connection. Physical files need a folder connection
    /// that holds the path, placeholders allowed, or one whose string is blank.
    /// </summary>
    private bool ScriptConnectionFits(string key, QlikDataConnection connection)
    {
        var file = PhysicalPathOf(key);
        if (file is null) return true;
        if (!IsFolderConnection(connection)) return false;
        return string.IsNullOrWhiteSpace(connection.ConnectionString) || HeldLength(NormaliseFolderPath(connection.ConnectionString), NormaliseFolderPath(file), true) >= 0;
    }

    /// <summary>
    /// Places connectionless, undropped physical files under the deepest folder connection that
    /// holds them, with shared ones preferred, in ordinal key order. An excluded folder leaves the
    /// node connectionless, and a folder without an id places nothing.
    /// </summary>
    public int PlaceFileSourcesByPath(IReadOnlyCollection<QlikDataConnection> dataConnections)
    {
        var placed = 0;
        foreach (var key in _fileRefs.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            if (!_sources.TryGetValue(key, out var source) || !string.IsNullOrEmpty(source.DataConnectionId) || _dropped.Contains(key)) continue;
            var file = PhysicalPathOf(key);
            if (file is null) continue;

            if (HoldingFolderConnection(NormaliseFolderPath(file), dataConnections, true) is not { } folder) continue;

            if (Exclusion.Matches(folder.Connection.Name)) { FileSourcesInExcludedFolder++; continue; }

            if (string.IsNullOrEmpty(folder.Connection.Id)) continue;

            source.DataConnectionId = folder.Connection.Id;
            source.SourceSystem ??= QlikSenseOnPremLineage.ParseConnectionString(folder.Connection.ConnectionString, folder.Connection.ConnectionType).System;
            placed++;
        }
        FileSourcesPlacedByPath += placed;
        return placed;
    }

    /// <summary>
    /// Nodes still without a connection, excluding dropped keys.
    /// </summary>
    public IReadOnlyCollection<QlikSourceTable> ParentlessSources() =>
        _sources.Values.Where(s => string.IsNullOrEmpty(s.DataConnectionId) && !_dropped.Contains(s.UniqueId!)).ToList();

    public int AmbiguousDatabaseCopies { get; private set; }
    public int SystemMismatchDatabaseCopies { get; private set; }

    /// <summary>
    /// Copies the database onto connectionless database sources from connected sources with the same
    /// schema and table name, where those agree on it.
    /// </summary>
    public int CopyDatabaseOntoConnectionless()
    {
        // Schema and table are joined with a control character before upper-casing, so "a"+"bc"
        // and "ab"+"c" do not collide.
        static string NameKey(QlikSourceTable s) => (s.SourceSchema + '\u001F' + s.SourceTableName).ToUpperInvariant();

        var database = _sources.Values
            .Where(s => IsCrosswalkable(s) && !string.IsNullOrEmpty(s.DataConnectionId) && !string.IsNullOrEmpty(s.SourceDatabase))
            .GroupBy(NameKey, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

        var copied = 0;
        foreach (var node in _sources.Values.OrderBy(s => s.UniqueId, StringComparer.Ordinal))
        {
            // Only connectionless, crosswalkable nodes that have no database receive a copy.
            if (!IsCrosswalkable(node) || !string.IsNullOrEmpty(node.DataConnectionId) || !string.IsNullOrEmpty(node.SourceDatabase)) continue;
            if (!database.TryGetValue(NameKey(node), out var named)) continue;

            var agreedDatabase = Agreed(named.Select(n => n.SourceDatabase));
            if (agreedDatabase is null) { AmbiguousDatabaseCopies++; continue; }

            var agreedSystem = Agreed(named.Select(n => n.SourceSystem));
            // A node whose system is known and differs from the agreed system is left alone.
            if (!string.IsNullOrEmpty(node.SourceSystem) && agreedSystem is not null
                && !string.Equals(node.SourceSystem, agreedSystem, StringComparison.OrdinalIgnoreCase))
            { SystemMismatchDatabaseCopies++; continue; }

            node.SourceDatabase = agreedDatabase;
            if (string.IsNullOrEmpty(node.SourceSystem)) node.SourceSystem = agreedSystem;
            // Host is copied only if empty, and only when the connected sources agree on it.
            if (string.IsNullOrEmpty(node.SourceHost)) node.SourceHost = Agreed(named.Select(n => n.SourceHost));
            _copiedDatabases.Add(node.UniqueId!);
            copied++;
        }
        return copied;
    }

    /// <summary>
    /// Covers undropped library-connection nodes. WithDatabase counts those with a database, of
    /// which ByAlias and Copied are subsets, and Unknown counts the rest.
    /// </summary>
    public (int Sources, int WithDatabase, int ByAlias, int Copied, int Unknown) SourceDatabaseCoverage()
    {
        var libraries = _sources.Values.Where(s => s.SourceKind == nameof(QlikSourceKind.LibConnection) && !_dropped.Contains(s.UniqueId!)).ToList();
        var collections = libraries.Where(s => !string.IsNullOrEmpty(s.SourceDatabase)).ToList();

        return (libraries.Count, collections.Count,
                collections.Count(s => _aliasDatabases.Contains(s.UniqueId!)),
                collections.Count(s => _copiedDatabases.Contains(s.UniqueId!)),
                libraries.Count - collections.Count);
    }

    /// <summary>
    /// Sets each node's app count, then returns nodes that are neither dropped nor nameless, in
    /// ordinal order. The nameless count may include keys that are also dropped.
    /// </summary>
    public List<QlikSourceTable> BuildSourceTables()
    {
        foreach (var (key, apps) in _appsPerSource)
            _sources[key].ReferencingAppCount = apps.Count;

        var nameless = NamelessKeys();
        NamelessSourcesDropped = nameless.Count;

        return _sources.Values
            .Where(s => !_dropped.Contains(s.UniqueId!) && !nameless.Contains(s.UniqueId!))
            .OrderBy(s => s.UniqueId, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Keys of source nodes whose table name is empty.
    /// </summary>
    private HashSet<string> NamelessKeys() =>
        _sources.Where(kv => string.IsNullOrWhiteSpace(kv.Value.SourceTableName)).Select(kv => kv.Key).ToHashSet(StringComparer.Ordinal);

    public int CycleEdgesDropped { get; private set; }

    /// <summary>
    /// Depth-first search in ordinal order, so the result is deterministic. An edge into a node
    /// still on the stack is a back edge and is removed. Only committed edges are considered, and
    /// staged edges go through MergeInferredEdges afterwards.
    /// </summary>
    private void BreakCycles()
    {
        var adjacency = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var (fromNode, toNode, _) in _edges)
        {
            if (!adjacency.TryGetValue(fromNode, out var targets)) adjacency[fromNode] = targets = [];
            targets.Add(toNode);
        }
        foreach (var targets in adjacency.Values) targets.Sort(StringComparer.Ordinal);

        // Colour 0 means not visited, 1 means on the current path, and 2 means finished.
        var colors = new Dictionary<string, int>(StringComparer.Ordinal); // absent = 0, 1 = on stack, 2 = done
        var dropped = new List<(string From, string To)>();
        foreach (var start in adjacency.Keys)
        {
            if (colors.ContainsKey(start)) continue;
            var stack = new Stack<(string Node, int Next)>();
            stack.Push((start, 0));
            colors[start] = 1;
            while (stack.Count > 0)
            {
                var (node, next) = stack.Pop();
                // Each stack frame holds a node and the index of its next target. Pushing (node,
                // next + 1) before descending stands in for recursion.
                if (!adjacency.TryGetValue(node, out var targets) || next >= targets.Count)
                {
                    colors[node] = 2;
                    continue;
                }
                stack.Push((node, next + 1));
                var target = targets[next];
                switch (colors.GetValueOrDefault(target))
                {
                    case 0:
                        colors[target] = 1;
                        stack.Push((target, 0));
                        break;
                    case 1:
                        dropped.Add((node, target));
                        break;
                }
            }
        }

        foreach (var (from, to) in dropped)
        {
            if (!_edges.Remove((from, to, HasDataSource))) continue;
            CycleEdgesDropped++;
        }
    }

    /// <summary>
    /// Order matters. Edges touching dropped or nameless nodes are pruned from all three sets,
    /// cycles in the committed set are broken, and then header edges and writer-app edges are
    /// merged in that order, each skipping edges that would close a cycle. Header edges therefore
    /// take precedence over writer-app edges.
    /// </summary>
    public List<(string FromNode, string ToNode, string Relation)> BuildRelations()
    {
        var nameless = NamelessKeys();

        if (_dropped.Count > 0 || nameless.Count > 0)
        {
            bool Dropped((string From, string To, string Relation) edge) =>
                _dropped.Contains(edge.From) || _dropped.Contains(edge.To)
                || nameless.Contains(edge.From) || nameless.Contains(edge.To);
            _edges.RemoveWhere(Dropped);
            _headerEdges.RemoveWhere(Dropped);
            _writerAppEdges.RemoveWhere(Dropped);
        }

        BreakCycles();
        MergeHeaderEdges();
        MergeWriterAppEdges();

        return _edges
            .OrderBy(e => e.From, StringComparer.Ordinal).ThenBy(e => e.To, StringComparer.Ordinal)
            .Select(e => (e.From, e.To, e.Relation)).ToList();
    }

    /// <summary>
    /// Outcome of comparing a script source with a header load. The two Ambiguous values are
    /// counted apart from a plain No.
    /// </summary>
    private enum ScriptMatch
    {
        No = 0,
        Yes = 1,
        AmbiguousConnection = 2,
        AmbiguousFileName = 3
    }
}
