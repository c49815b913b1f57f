using System.Data.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Hive.Entity;
using Torlatro.Ingestion.Shared.Common;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.Hive;

public sealed class HiveProcessor(
    Microsoft.Extensions.Logging.ILogger logger,
    string outPath,
    HiveClient client,
    Func<HiveClient> clientFactory,
    HiveConnectionOptions connectionOptions,
    HiveSettings settings)
{
    private const string FilterAdvice =
        "The name filters are case-insensitive regular expressions that match anywhere in the name " +
        "(anchor them with ^ and $); the table filters see the bare table name, without the database. " +
        "Check the settings DatabaseFilterRegexp, DatabaseExcludeRegexp, TableFilterRegexp and TableExcludeRegexp.";

    // Lineage keys: (db, name) -> object key of the table or view.
    private readonly Dictionary<(string Db, string Name), string> _objectIndex = new();

    // Lineage edges found in views, resolved against the index once every object is known.
    private readonly List<PendingEdge> _pendingLineage = new();

    private readonly List<string> _warnings = new();
    private readonly List<string> _denied = new();
    private readonly List<string> _shardDegradations = new();
    private readonly Dictionary<string, (int Count, string Example)> _timestampIssues = new(StringComparer.Ordinal);
    private TimeZoneInfo? _serverZone;
    private bool _filtersActive;

    // One retry per object query: a transient failure is retried once, a persistent one stops the scan. After
    // two failures the object is unknown, not missing -- finishing would hand the diff a catalog without it.
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);

    private sealed record PendingEdge(string SourceDb, string SourceName, string ToKey, string Kind);

    public async Task<IReadOnlyCollection<(string Name, string Path)>> Process(CancellationToken ct = default)
    {
        var databases = new List<HiveDatabase>();
        var tables = new List<HiveTable>();
        var views = new List<HiveView>();
        var tableColumns = new List<HiveTableColumn>();
        var viewColumns = new List<HiveViewColumn>();
        var partitions = new List<HivePartition>();
        var functions = new List<HiveFunction>();

        // Resolved once, before the first query: every query then runs under the same effective rules.
        var databaseFilter = HiveNameFilter.ForDatabases(settings);
        var tableFilter = HiveNameFilter.ForTables(settings);
        _filtersActive = databaseFilter.IsActive || tableFilter.IsActive;

        var visible = (await client.QueryAsync("SHOW DATABASES", ct))
            .Select(r => r[0]?.Trim()).Where(d => !string.IsNullOrEmpty(d)).Select(d => d!).ToList();
        // The Databases setting is resolved first and the name filters second, so a configured
        // database the filters drop is reported as filtered rather than missing.
        var inScope = ApplyDatabaseFilter(ResolveScope(visible, settings, databaseFilter), databaseFilter);
        // Probed before any DESCRIBE, since Timestamp reads this zone while emitting tables and
        // views.
        _serverZone = await ProbeServerZoneAsync(ct);
        logger.LogInformation("Hive {Version}: {Found} databases found, {Scope} in scope, server time zone {Zone}",
            client.Version ?? "version-unknown", visible.Count, inScope.Count, _serverZone?.Id ?? "unknown");

        if (databaseFilter.IsActive)
        {
            logger.LogInformation("Hive database name filters: {Outcome}", databaseFilter.Describe());
            // Only logged: ResolveScope already excluded these names from the missing check, so
            // they do not stop the scan on their own.
            var dropped = settings.EffectiveDatabases.Where(d => !databaseFilter.WouldKeep(d)).ToList();
            if (dropped.Count > 0)
            {
                logger.LogInformation(
                    "Hive: database(s) {Databases} in the Databases setting are left out by the database name filters (filtered, not missing)",
                    string.Join(", ", dropped));
            }
        }

        // SHOW TABLES covers views too; the Table Type from DESCRIBE decides the catalog class.
        var work = new List<WorkItem>();
        foreach (var db in inScope)
        {
            var dbKey = HiveNaming.DatabaseKey(db);
            databases.Add(await DescribeDatabaseAsync(db, dbKey, ct));

            // Ranger hides tables per table and never raises an error for it, so this list can shrink
            // silently between scans. That is acceptable: a shrink is data the catalog cannot see, not
            // a half-written catalog.
            var names = (await client.QueryAsync($"SHOW TABLES IN `{db}`", ct))
                .Select(r => r[0]?.Trim()).Where(n => !string.IsNullOrEmpty(n)).Select(n => n!).ToList();
            // The table filter sees only the bare name, so one pattern applies the same way in
            // every database.
            work.AddRange(names.Where(tableFilter.Keep).Select(n => new WorkItem(db, dbKey, n)));
        }

        if (tableFilter.IsActive)
        {
            logger.LogInformation("Hive table name filters: {Outcome}", tableFilter.Describe());
        }

        // Checked over the whole table list after every database is listed, so one database the
        // filters emptied does not stop the scan while another still has tables.
        EnsureFiltersLeftTablesOrViews(work.Count, databaseFilter, tableFilter);

        var described = await DescribeAllAsync(work, ct);
        // Runs before any row is emitted: if every DESCRIBE was refused, the scan stops here
        // rather than reaching the emptier catalog check with only databases.
        EnsureNotAllRefused(work, described);

        // Zip pairs by position: DescribeAllAsync returns exactly one result per work item in the
        // same order, which this pairing relies on.
        foreach (var (item, d) in work.Zip(described))
        {
            // A denied object is left out of the tables, views and the lineage index alike, so
            // edges to it are dropped as dangling later.
            if (d.Meta == null)
            {
                continue; // Denied: recorded in QueryObjectAsync
            }

            var ttype = d.Meta.TableType;
            if (string.IsNullOrEmpty(ttype))
            {
                ttype = "MANAGED_TABLE";
                Warn($"{item.Db}.{item.Name}: no 'Table Type' in DESCRIBE FORMATTED, inferred {ttype}");
            }

            if (ttype is "VIRTUAL_VIEW" or "MATERIALIZED_VIEW")
            {
                EmitView(views, viewColumns, item, d, ttype);
            }
            else
            {
                EmitTable(tables, tableColumns, partitions, item, d, ttype);
            }
        }

        // Lineage needs the complete object index, so it is resolved after every object is known.
        var relations = settings.EffectiveLoadLineage ? ResolveLineage() : new List<HiveRelation>();

        if (settings.EffectiveLoadFunctions)
        {
            // Uses the final scope, after system databases, the Databases setting and the name
            // filters have narrowed it.
            functions.AddRange(await LoadFunctionsAsync(inScope.ToHashSet(StringComparer.Ordinal), ct));
        }

        LogOutcome();
        // Every guard that can throw runs before WriteCatalog, and WriteCatalog checks emptiness
        // before opening any file, so a stopped scan leaves the previous files untouched.
        return WriteCatalog(inScope, new ScanOutput(databases, tables, views, tableColumns, viewColumns, partitions, functions, relations));
    }

    // The catalog is written only when it survives the check below: the diff marks every entity absent from the
    // incoming rows as deleted, so a narrowed namespace must not reach it.
    internal IReadOnlyCollection<(string Name, string Path)> WriteCatalog(
        IReadOnlyCollection<string> inScope, ScanOutput scan)
    {
        // Second line of defence: the scope resolution already refuses an empty scope; this covers a scope whose
        // databases hold no table or view the account can see.
        EnsureCatalogNotEmpty(inScope, scan.Tables.Count + scan.Views.Count, scan.Functions.Count);

        return
        [
            SaveEntity(scan.Databases.Select(x => x.ToRow()).ToList(), HiveEntityKey.Database),
            SaveEntity(scan.Tables.Select(x => x.ToRow()).ToList(), HiveEntityKey.Table),
            SaveEntity(scan.Views.Select(x => x.ToRow()).ToList(), HiveEntityKey.View),
            SaveEntity(scan.TableColumns.Select(x => x.ToRow()).ToList(), HiveEntityKey.TableColumn),
            SaveEntity(scan.ViewColumns.Select(x => x.ToRow()).ToList(), HiveEntityKey.ViewColumn),
            SaveEntity(scan.Partitions.Select(x => x.ToRow()).ToList(), HiveEntityKey.Partition),
            SaveEntity(scan.Functions.Select(x => x.ToRow()).ToList(), HiveEntityKey.Function),
            SaveEntity(scan.Relations.Select(x => x.ToRow()).ToList(), HiveEntityKey.Relation)
        ];
    }

    // The scan set: every database HiveServer2 shows to the scanning account, without system databases when they
    // are skipped, restricted to the configured list. A configured database the account cannot see fails the
    // scan here, before a catalog without it is written.
    internal static List<string> ResolveScope(
        IReadOnlyCollection<string> visible, HiveSettings settings, HiveNameFilter? databaseFilter = null)
    {
        var configured = settings.EffectiveDatabases;
        var skipSystem = settings.EffectiveSkipSystemDatabases;

        // A configured name the database filters leave out is not a missing one: that is a deliberate
        // narrowing, checked below once nothing is left.
        var missing = configured
            .Where(name => !visible.Contains(name, StringComparer.OrdinalIgnoreCase))
            .Where(name => databaseFilter?.WouldKeep(name) ?? true)
            .ToList();
        if (missing.Count > 0)
        {
            throw new HiveException(
                $"Configured database(s) not found on HiveServer2 or not visible to the scanning account: {string.Join(", ", missing)}. " +
                "The scan stopped and the catalog was left unchanged: scanning without them would delete their objects. " +
                "Remove them from the Databases setting if they were dropped or renamed on purpose; otherwise grant the account access to them " +
                "(Ranger and SQL standard authorization hide databases the account may not use).");
        }

        // With no configured databases the scope is every visible one, less system databases when
        // they are skipped.
        var scope = visible
            .Where(db => !skipSystem || !HiveSettings.SystemDatabases.Contains(db))
            .Where(db => configured.Count == 0 || configured.Contains(db, StringComparer.OrdinalIgnoreCase))
            .ToList();
        if (scope.Count > 0)
        {
            return scope;
        }

        // Reached only with an empty scope; a configured name the filters drop explains it, since
        // every other configured name was shown to be visible.
        if (configured.Count > 0 && databaseFilter is not null && configured.Any(c => !databaseFilter.WouldKeep(c)))
        {
            // Every configured database is either visible to the scanning account (the missing check passed above)
            // or deliberately left out by the name filters, so the filters are the cause.
            throw new HiveException(
                $"Every database in the Databases setting ({string.Join(", ", configured)}) is either not on HiveServer2 or left out by the " +
                "database name filters, so nothing is in scope. The scan stopped and the catalog was left unchanged: finishing would delete " +
                $"every object in it. {FilterAdvice}");
        }

        // If configured non-empty and scope is empty after system-database filtering,
        // the only databases that survived the account-access check are system ones
        // which the admin has explicitly excluded.
        if (configured.Count > 0)
        {
            throw new HiveException(
                $"The configured database(s) {string.Join(", ", configured)} are Hive system databases, which the 'Skip system databases' setting excludes, so nothing is in scope. " +
                "Turn that setting off to scan them, or list other databases.");
        }

        // With nothing configured, an empty scope means either no visible database or only system
        // ones.
        throw new HiveException(visible.Count == 0
            ? "HiveServer2 shows the scanning account no database at all, so the scan stopped and the catalog was left unchanged. " +
              "Ranger and SQL standard authorization hide databases the account may not use: grant it access to the databases to scan."
            : "HiveServer2 shows the scanning account only system databases (" + string.Join(", ", visible) +
              "), which the 'Skip system databases' setting excludes, so the scan stopped and the catalog was left unchanged. " +
              "Grant the account access to the databases to scan.");
    }

    // DESCRIBE refused on every table and view is Ranger hiding objects: the scan must fail rather than finish
    // with a catalog that holds no tables or columns at all.
    internal static void EnsureNotAllRefused(
        IReadOnlyList<(string Db, string Name)> work, IReadOnlyList<bool> refused,
        string? account)
    {
        // An empty work list is not a refusal; the filter and empty-catalog checks cover it. One
        // success among many refusals is enough to continue.
        if (work.Count == 0 || refused.Any(r => !r))
        {
            return;
        }

        var databases = work.Select(w => w.Db).Distinct(StringComparer.Ordinal).Count();
        throw new HiveException(
            $"HiveServer2 lists {work.Count} table(s) and view(s) in {databases} database(s), but refused " +
            $"DESCRIBE on every one of them for the account '{account ?? "hive"}' (first: {work[0].Db}.{work[0].Name}). " +
            "The scan stopped and the catalog was left unchanged. Grant " +
            "the account SELECT on the tables (SQL standard authorization) or a Ranger policy that allows SELECT on them; with " +
            "hive.server2.enable.doAs=true it also needs HDFS read access to the table locations.");
    }

    private void EnsureNotAllRefused(List<WorkItem> work, List<Described> described)
    {
        EnsureNotAllRefused(
            work.Select(w => (w.Db, w.Name)).ToList(),
            described.Select(d => d.Meta == null).ToList(),
            connectionOptions.Username);
    }

    // The last line of defence between a narrowed namespace and the diff: nothing in scope holds a table or
    // view to carry model keys or lineage with, so writing the catalog would delete all of it by design.
    internal static void EnsureCatalogNotEmpty(
        IReadOnlyCollection<string> inScope, int tablesAndViews, int functions)
    {
        // An empty scope never reaches this point from Process because ResolveScope throws first;
        // the early return only guards direct callers.
        if (inScope.Count == 0 || tablesAndViews > 0)
        {
            return;
        }

        // Functions never keep the catalog alive on their own: a scope with 0 tables and views
        // throws even when functions were found.
        var functionNote = functions > 0
            ? $" The {functions} function(s) SHOW FUNCTIONS listed do not count: Ranger does not filter that " +
              "global list, so it stays visible after every table policy is gone."
            : string.Empty;
        throw new HiveException(
            $"The {inScope.Count} database(s) in scope ({string.Join(", ", inScope.Take(10))}" +
            $"{(inScope.Count > 10 ? ", ..." : string.Empty)}) hold no table or view the scanning account can see. " +
            "The scan stopped and the catalog was left unchanged. Ranger hides tables the account may not use without an error: " +
            "check the account's table-level grants." + functionNote +
            " If the databases really are empty, scan them once they hold tables, or add databases that do to the Databases setting.");
    }

    // The database name filters narrow the resolved scope; a scope they empty stops the scan like an empty one.
    internal static List<string> ApplyDatabaseFilter(List<string> inScope, HiveNameFilter filter)
    {
        if (!filter.IsActive)
        {
            return inScope;
        }

        var kept = inScope.Where(filter.Keep).ToList();
        if (kept.Count > 0)
        {
            return kept;
        }

        throw new HiveException(
            $"The database name filters left no database to scan ({filter.Describe()}: {string.Join(", ", inScope.Take(10))}" +
            $"{(inScope.Count > 10 ? ", ..." : string.Empty)}). The scan stopped and the catalog was left unchanged: " +
            $"finishing would delete every object in it. {FilterAdvice}");
    }

    // Same guard as the empty scope: the filters narrowed the table set to nothing, so finishing would delete
    // every table and view. Checked once, over the whole scan.
    internal static void EnsureFiltersLeftTablesOrViews(int tablesAndViewsKept, HiveNameFilter databases, HiveNameFilter tables)
    {
        // Throws only when nothing is left and some filter actually removed a name; a scope that
        // was empty before filtering is left to EnsureCatalogNotEmpty.
        if (tablesAndViewsKept > 0 || (!databases.DroppedAny && !tables.DroppedAny))
        {
            return;
        }

        var narrowing = new[] { databases, tables }.Where(f => f.IsActive).Select(f => f.Describe());
        throw new HiveException(
            $"The name filters left no table or view to scan ({string.Join("; ", narrowing)}). " +
            "The scan stopped and the catalog was left unchanged: finishing would delete every table, view, column, partition and " +
            $"lineage relation from it. {FilterAdvice}");
    }

    // The server's own time zone, used to place timestamps that DESCRIBE prints without an offset.
    private async Task<TimeZoneInfo?> ProbeServerZoneAsync(CancellationToken ct)
    {
        var rows = await client.QueryOptionalAsync("SET system:user.timezone", "SET system:user.timezone", ct);
        var raw = rows?.FirstOrDefault()?.FirstOrDefault();
        var zone = HiveTimeZones.FromUserTimezoneSetting(raw);
        // A null result from the optional query means the setting could not be read at all, and no
        // warning is added then; only a value that was read but not understood is warned about.
        if (zone is null && rows is not null)
        {
            Warn($"server time zone not usable here ({raw ?? "no value"}); timestamps use the zone abbreviation only");
        }

        return zone;
    }

    // Anything the scanner cannot place leaves the attribute empty rather than guessing a value or an offset.
    private string? Timestamp(string? raw)
    {
        var result = HiveText.ParseTimestamp(raw, _serverZone);

        // Issues are counted per kind rather than logged per value, so the log names each once with its first example.
        string? issue = null;
        // An unresolved zone is reported before an unparseable value, so a value showing both
        // counts once, under the zone issue.
        if (result.UnresolvedZone is { } zone)
        {
            issue = "time zone '" + zone + "' names more than one UTC offset or none this scanner knows, and the server time zone could not be read, so the attribute was left empty";
        }
        else if (result.Unparseable)
        {
            issue = "not a timestamp this scanner reads, so the attribute was left empty";
        }

        if (issue is not null)
        {
            // Keyed by the issue text: the first example is kept and later hits only raise the
            // count, e.g. three bad values give (3, first value).
            _timestampIssues[issue] = _timestampIssues.TryGetValue(issue, out var seen) ? (seen.Count + 1, seen.Example) : (1, raw ?? string.Empty);
        }

        return result.Iso;
    }

    // Values are matched by the result schema's column names, not their position; a database without rows
    // keeps only its name.
    private async Task<HiveDatabase> DescribeDatabaseAsync(string db, string dbKey, CancellationToken ct)
    {
        var (rows, names) = await client.QueryWithSchemaAsync($"DESCRIBE DATABASE EXTENDED `{db}`", ct);
        if (rows.Count == 0)
        {
            Warn($"DESCRIBE DATABASE EXTENDED {db}: no rows");
            return new HiveDatabase { UniqueId = dbKey, Name = HiveNaming.CapName(db) };
        }

        var values = rows[0];
        var byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Pairs only as many columns as both the schema and the row have, so a short row leaves
        // later fields empty instead of throwing.
        for (int i = 0; i < Math.Min(names.Count, values.Count); i++)
        {
            byName[names[i]] = values[i];
        }

        return new HiveDatabase
        {
            UniqueId = dbKey,
            Name = HiveNaming.CapName(Pick("db_name", "database_name") ?? db),
            Description = HiveText.UnescapeHive(Pick("comment")),
            Location = Pick("location"),
            Owner = Pick("owner_name", "owner"),
            ManagedLocation = Pick("managedlocation", "managed_location"),
            OwnerType = Pick("owner_type")
        };

        string? Pick(params string[] candidates)
        {
            foreach (var c in candidates)
            {
                // An empty value is treated like an absent column, so the next candidate is tried.
                if (byName.TryGetValue(c, out var v) && !string.IsNullOrEmpty(v))
                {
                    return v;
                }
            }

            return null;
        }
    }

    // DESCRIBE output for one object; Meta is null when the account was refused.
    private sealed class Described
    {
        public DescribeFormattedResult? Meta { get; init; }

        public string? CreateStatement { get; init; }

        public bool PartitionsTruncated { get; init; }

        public List<string> PartitionSpecs { get; } = new();
    }

    // Shard 0 owns the planned connection; shards 1..n-1 own connections opened here, each over its own
    // slice, and closed when its shard finishes. A HiveServer2 session runs one statement at a time, so
    // concurrency is spread across sessions, not pipelined within one. Only the per-object DESCRIBE is sharded.
    private async Task<List<Described>> DescribeAllAsync(List<WorkItem> work, CancellationToken ct)
    {
        var results = new Described[work.Count];
        // Never more shards than objects and never fewer than one: a parallelism of 8 over 3
        // objects opens 3 sessions, and a parallelism of 0 or an empty work list falls back to the
        // sequential path.
        var shardCount = Math.Max(1, Math.Min(settings.EffectiveMaxParallelism, work.Count));
        if (shardCount == 1)
        {
            for (var i = 0; i < work.Count; i++)
            {
                results[i] = await DescribeOneAsync(client, work[i], ct);
            }

            return results.ToList();
        }

        logger.LogInformation("Describing {Count} objects over {Shards} Hive connections", work.Count, shardCount);
        await Task.WhenAll(Enumerable.Range(0, shardCount).Select(async shard =>
        {
            HiveClient? owned = null;
            var shardClient = client;
            try
            {
                // Shard 0 reuses the planned client, so only n-1 extra sessions are opened; the
                // planned one is not disposed here because its owner is outside this method.
                if (shard > 0)
                {
                    owned = clientFactory();
                    await owned.OpenAsync(ct);
                    shardClient = owned;
                }

                // Round-robin slicing: with 10 objects and 3 shards, shard 0 takes 0,3,6,9, shard
                // 1 takes 1,4,7 and shard 2 takes 2,5,8. Each index is written by exactly one
                // shard, so the results array needs no lock and keeps the order of work.
                for (var i = shard; i < work.Count; i += shardCount)
                {
                    results[i] = await DescribeOneAsync(shardClient, work[i], ct);
                }
            }
            finally
            {
                if (owned is not null)
                {
                    // Shards finish concurrently, so the shared degradation list is locked;
                    // collected in finally so that a shard that failed still reports what its
                    // session fell back on.
                    lock (_shardDegradations)
                    {
                        _shardDegradations.AddRange(owned.Degradations);
                    }

                    owned.Dispose();
                }
            }
        }));
        return results.ToList();
    }

    private async Task<Described> DescribeOneAsync(HiveClient client, WorkItem item, CancellationToken ct)
    {
        var rows = await QueryObjectAsync(client, $"DESCRIBE FORMATTED `{item.Db}`.`{item.Name}`", $"DESCRIBE FORMATTED {item.Db}.{item.Name}", ct);
        if (rows is null)
        {
            return new Described(); // Denied: recorded once in QueryObjectAsync
        }

        var meta = DescribeFormattedParser.Parse(rows);
        // The view check repeats the one in Process so that a view also runs SHOW CREATE TABLE; a
        // missing Table Type is treated as a table here too.
        var isView = meta.TableType is "VIRTUAL_VIEW" or "MATERIALIZED_VIEW";

        string? createStatement = null;
        if (isView)
        {
            var create = await QueryObjectAsync(client, $"SHOW CREATE TABLE `{item.Db}`.`{item.Name}`", $"SHOW CREATE TABLE {item.Db}.{item.Name}", ct);
            // A refused SHOW CREATE TABLE leaves the statement null, and EmitView falls back to
            // the queries from DESCRIBE.
            if (create is not null)
            {
                createStatement = string.Join("\n",
                    create.Where(r => r.Count > 0 && r[0] is not null).Select(r => r[0]));
            }
        }

        var described = new Described { Meta = meta, CreateStatement = createStatement };

        // Partitioned tables only; views and unpartitioned tables have nothing to list.
        if (!isView && settings.EffectiveLoadPartitions && meta.PartitionColumns.Count > 0)
        {
            var limit = settings.EffectiveMaxPartitionsPerTable;
            var parts = await QueryObjectAsync(client, $"SHOW PARTITIONS `{item.Db}`.`{item.Name}`", $"SHOW PARTITIONS {item.Db}.{item.Name}", ct);
            if (parts is not null)
            {
                var specs = parts.Where(r => r.Count > 0 && r[0] is not null).Select(r => r[0]).ToList();
                // Truncation keeps the first entries in server order; the table still reports the
                // full numPartitions parameter separately.
                if (specs.Count > limit)
                {
                    Warn($"{item.Db}.{item.Name}: partition list truncated at {limit}");
                    specs = specs.Take(limit).ToList();
                }

                described.PartitionSpecs.AddRange(specs);
            }
        }

        return described;
    }

    // A per-object query that fails is worth one retry: a transient connection drop then costs one extra
    // statement instead of the whole scan, and every failure that survives the retry stops the scan rather than
    // reporting an object as absent. Denials are permanent, so they are recorded once and left out of the
    // catalog. Returns null only for a recorded denial.
    private async Task<List<List<string?>>?> QueryObjectAsync(
        HiveClient client, string sql, string what, CancellationToken ct)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await client.QueryAsync(sql, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException && HiveText.IsAuthorizationDenied(ex.Message))
            {
                Deny($"{what}: {ex.Message}");
                return null;
            }
            catch (Exception ex) when (ex is not OperationCanceledException && attempt == 1)
            {
                logger.LogWarning("Hive: {What} failed, retrying once: {Error}", what, ex.Message);
                // The delay honours the token, so a cancellation during the wait ends the scan
                // without the second attempt.
                await Task.Delay(RetryDelay, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                throw new HiveException(
                    $"{what} failed twice, so the scan stops instead of reporting a partial catalog that the diff would turn into deletions: {ex.Message}");
            }
        }
    }

    // Warnings and denials arrive from the sharded describe loop; describe order is unchanged (results are
    // written per index), so only message order may interleave.
    private void Warn(string message)
    {
        lock (_warnings)
        {
            _warnings.Add(message);
        }
    }

    private void Deny(string message)
    {
        lock (_denied)
        {
            _denied.Add(message);
        }
    }

    private void LogOutcome()
    {
        // At most 20 warnings are logged one by one; the rest are counted in a single line.
        foreach (var warning in _warnings.Take(20))
        {
            logger.LogWarning("Hive: {Warning}", warning);
        }

        if (_warnings.Count > 20)
        {
            logger.LogWarning("Hive: {More} more warning(s) not shown", _warnings.Count - 20);
        }

        if (_denied.Count > 0)
        {
            // Denials are summarised: the count plus the first five messages joined with " | ".
            logger.LogWarning("Hive: {Count} object query(ies) not authorized for the scanning account and left out of the catalog; grant read access to include them. First: {First}",
                _denied.Count, string.Join(" | ", _denied.Take(5)));
        }

        foreach (var issue in _timestampIssues)
        {
            logger.LogWarning("Hive: {Count} timestamp(s): {Issue}. First: '{Example}'", issue.Value.Count, issue.Key, issue.Value.Example);
        }

        foreach (var degradation in client.Degradations.Concat(_shardDegradations))
        {
            logger.LogInformation("Hive degraded: {Degradation}", degradation);
        }
    }

    private void EmitTable(List<HiveTable> tables, List<HiveTableColumn> columns, List<HivePartition> partitions, WorkItem item, Described described, string ttype)
    {
        var meta = described.Meta!;
        var tk = HiveNaming.TableKey(item.Db, item.Name);
        // Registered under the exact database and table names, the same spelling lineage sources
        // are looked up with.
        _objectIndex[(item.Db, item.Name)] = tk;

        var partKeys = meta.PartitionColumns.Select(c => c.Name).ToList();

        // A managed table Hive translated to external keeps its logical type; the raw type is stored beside it.
        var rawType = ttype;
        var translated = HiveText.Is(meta.Param("TRANSLATED_TO_EXTERNAL"), "true");
        // Only an external table marked as translated is reported as managed; RawTableType keeps
        // what DESCRIBE printed.
        if (ttype == "EXTERNAL_TABLE" && translated)
        {
            ttype = "MANAGED_TABLE";
        }

        var serde = meta.Store("SerDe Library");
        var buckets = meta.Store("Bucket Columns");

        tables.Add(new HiveTable
        {
            UniqueId = tk, ParentKey = item.DbKey, Name = HiveNaming.CapName(item.Name),
            TableType = ttype, Description = HiveText.NullIfEmpty(meta.Param("comment")),
            Location = meta.Detail("Location"), InputFormat = meta.Store("InputFormat"),
            OutputFormat = meta.Store("OutputFormat"),
            Serde = serde is null or "null" ? null : serde,
            Owner = meta.Detail("Owner"), CreateTime = Timestamp(meta.Detail("CreateTime")),
            IsTransactional = HiveText.YesNo(HiveText.Is(meta.Param("transactional"), "true")),
            PartitionKeys = partKeys.Count > 0 ? string.Join(", ", partKeys) : null,
            NumRows = HiveText.SafeInt(meta.Param("numRows")), RawDataSize = HiveText.SafeInt(meta.Param("rawDataSize")),
            OwnerType = meta.Detail("OwnerType"),
            TransactionalProperties = meta.Param("transactional_properties"),
            PartitionCount = HiveText.SafeInt(meta.Param("numPartitions")), TotalSize = HiveText.SafeInt(meta.Param("totalSize")),
            NumFiles = HiveText.SafeInt(meta.Param("numFiles")), Compressed = HiveText.YesNo(HiveText.Is(meta.Store("Compressed"), "yes")),
            NumBuckets = HiveText.SafeInt(meta.Store("Num Buckets")),
            BucketColumns = buckets is null or "[]" ? null : buckets,
            LastAccessTime = Timestamp(meta.Detail("LastAccessTime")),
            RawTableType = rawType, TranslatedToExternal = HiveText.YesNo(translated)
        });

        // Data columns keep their ordinal; partition keys follow and are flagged rather than duplicated.
        var ordinal = 0;
        foreach (var c in meta.Columns)
        {
            columns.Add(new HiveTableColumn
            {
                UniqueId = HiveNaming.ColumnKey(item.Db, item.Name, c.Name), ParentKey = tk,
                Name = HiveNaming.CapName(c.Name), DataType = c.DataType, Description = c.Comment,
                OrdinalPosition = ordinal++, IsPartitionKey = "false"
            });
        }
        foreach (var c in meta.PartitionColumns)
        {
            columns.Add(new HiveTableColumn
            {
                UniqueId = HiveNaming.ColumnKey(item.Db, item.Name, c.Name), ParentKey = tk,
                Name = HiveNaming.CapName(c.Name), DataType = c.DataType, Description = c.Comment,
                OrdinalPosition = ordinal++, IsPartitionKey = "true"
            });
        }

        foreach (var spec in described.PartitionSpecs)
        {
            var (colName, values) = HiveNaming.DecodePartitionSpec(spec);
            partitions.Add(new HivePartition
            {
                // The full spec keys the partition.
                UniqueId = HiveNaming.PartitionKey(item.Db, item.Name, spec),
                ParentKey = tk, Name = HiveNaming.CapName(colName),
                PartitionSpec = spec, PartitionValues = values.Count > 0 ? string.Join(", ", values) : null
            });
        }
    }

    private void EmitView(List<HiveView> views, List<HiveViewColumn> columns, WorkItem item, Described described, string ttype)
    {
        var meta = described.Meta!;
        var vk = HiveNaming.ViewKey(item.Db, item.Name);
        _objectIndex[(item.Db, item.Name)] = vk;
        var isMv = ttype == "MATERIALIZED_VIEW";

        // The SHOW CREATE body is preferred, then the expanded query, then the original; a view
        // with none still gets a row with an empty definition.
        var body = HiveViewSql.ExtractViewBody(described.CreateStatement)
                   ?? HiveText.NullIfEmpty(meta.ViewInfo.GetValueOrDefault("Expanded Query"))
                   ?? HiveText.NullIfEmpty(meta.ViewInfo.GetValueOrDefault("Original Query"));
        if (body is null)
        {
            Warn($"{item.Db}.{item.Name}: no view definition recoverable");
        }

        views.Add(new HiveView
        {
            UniqueId = vk, ParentKey = item.DbKey, Name = HiveNaming.CapName(item.Name),
            Description = HiveText.NullIfEmpty(meta.Param("comment")), ViewDefinition = body,
            Owner = meta.Detail("Owner"), CreateTime = Timestamp(meta.Detail("CreateTime")),
            ViewType = ttype, IsMaterialized = HiveText.YesNo(isMv),
            // Only a materialized view stores data; Location, NumRows and TotalSize stay empty otherwise.
            Location = isMv ? meta.Detail("Location") : null,
            NumRows = isMv ? HiveText.SafeInt(meta.Param("numRows")) : null,
            TotalSize = isMv ? HiveText.SafeInt(meta.Param("totalSize")) : null,
            ColumnCount = meta.Columns.Count,
            RewriteEnabled = HiveText.YesNoFrom(meta.ViewInfo.GetValueOrDefault("Rewrite Enabled"))
        });

        for (var i = 0; i < meta.Columns.Count; i++)
        {
            var c = meta.Columns[i];
            columns.Add(new HiveViewColumn
            {
                UniqueId = HiveNaming.ColumnKey(item.Db, item.Name, c.Name), ParentKey = vk,
                Name = HiveNaming.CapName(c.Name), DataType = c.DataType, Description = c.Comment, OrdinalPosition = i
            });
        }

        if (!settings.EffectiveLoadLineage)
        {
            return;
        }

        CollectViewLineage(item, meta, body, vk, isMv);
    }

    private void CollectViewLineage(WorkItem item, DescribeFormattedResult meta, string? body, string vk, bool isMv)
    {
        var sources = new List<(string Db, string Name)>();
        // A materialized view with recorded sources uses them instead of parsing SQL; names
        // without a dot, or starting with one, are skipped.
        if (isMv && meta.MvSources.Count > 0)
        {
            // The source tables the materialized view records, as db.table.
            foreach (var src in meta.MvSources)
            {
                var dot = src.IndexOf('.');
                if (dot > 0)
                {
                    sources.Add((src[..dot], src[(dot + 1)..]));
                }
            }
        }
        else if (body is not null)
        {
            sources.AddRange(HiveViewSql.ExtractSourceTables(body, item.Db));
        }

        var seen = new HashSet<(string Db, string Name)>();
        foreach (var src in sources)
        {
            // Compared ordinally, so a self-reference written with different casing is not
            // recognised as one.
            if (string.Equals(src.Db, item.Db, StringComparison.Ordinal)
                && string.Equals(src.Name, item.Name, StringComparison.Ordinal))
            {
                continue; // Self-reference (recursive views) is not lineage.
            }

            if (!seen.Add(src))
            {
                continue;
            }

            // Edges are kept apart from the scan output: dangling ones are dropped once
            // the final object set is known, not invented into the catalog.
            _pendingLineage.Add(new PendingEdge(src.Db, src.Name, vk, isMv ? "native_mv" : "sql_parse"));
        }
    }

    // Edges pointing outside the final object set (excluded databases, dropped objects) are dropped, never
    // invented. Beside "source object not in the scan" they may be views a denied DESCRIBE kept out, so the
    // filters are named only when they are active; a denial logs its own line from QueryObjectAsync.
    private List<HiveRelation> ResolveLineage()
    {
        var relations = new List<HiveRelation>();
        var seen = new HashSet<(string From, string To)>();
        var dangling = 0;

        foreach (var edge in _pendingLineage)
        {
            if (!_objectIndex.TryGetValue((edge.SourceDb, edge.SourceName), out var fromKey))
            {
                dangling++;
                continue;
            }

            // Edges are deduplicated by resolved keys, so two spellings that resolve to the same
            // object give one relation.
            if (!seen.Add((fromKey, edge.ToKey)))
            {
                continue;
            }

            relations.Add(new HiveRelation { FromObjectKey = fromKey, ToObjectKey = edge.ToKey, SourceKind = edge.Kind });
        }

        if (dangling > 0)
        {
            Warn($"lineage: {dangling} edge(s) dropped -- source object not in the scan" +
                 (_filtersActive ? " (the name filters may have left it out)" : string.Empty));
        }

        logger.LogInformation("Hive lineage: {Edges} edge(s), {Dangling} dropped as dangling", relations.Count, dangling);
        return relations;
    }

    // Schema-level functions are global in Hive; only those in scanned databases are loaded.
    private async Task<List<HiveFunction>> LoadFunctionsAsync(HashSet<string> inScope, CancellationToken ct)
    {
        var result = new List<HiveFunction>();
        // SHOW FUNCTIONS goes through the retry path; a denial here stops the scan because
        // finishing without functions would delete them all.
        var functions = await QueryObjectAsync(client, "SHOW FUNCTIONS", "SHOW FUNCTIONS", ct);
        if (functions is null)
        {
            throw new HiveException(
                "SHOW FUNCTIONS was refused for the scanning account, so the scan stopped and the catalog was left unchanged: finishing " +
                "without functions would delete every function from it. Grant the account the right to list functions, or turn off " +
                "'Load functions' to remove functions from the catalog on purpose.");
        }

        foreach (var row in functions)
        {
            var qualified = row.Count > 0 ? row[0]?.Trim() : null;
            if (string.IsNullOrEmpty(qualified))
            {
                continue;
            }

            var dot = qualified.IndexOf('.');
            // A name without a dot, or starting with one, has no database part and is skipped.
            if (dot <= 0)
            {
                continue; // Built-in
            }

            var fdb = qualified[..dot];
            var fname = qualified[(dot + 1)..];
            // Ordinal match: a function listed under a differently cased database name is left
            // out.
            if (!inScope.Contains(fdb))
            {
                continue;
            }

            string? className = null;
            string? functionType = null;
            // Described through the optional query, so a failure leaves class and type unknown
            // instead of stopping the scan; a missing type defaults to PERSISTENT.
            foreach (var r in await client.QueryOptionalAsync($"DESCRIBE FUNCTION EXTENDED `{fdb}`.`{fname}`", $"DESCRIBE FUNCTION {fdb}.{fname}", ct) ?? new List<List<string?>>())
            {
                var line = r.Count > 0 ? r[0] ?? string.Empty : string.Empty;
                if (line.StartsWith("Function class:", StringComparison.Ordinal))
                {
                    // Split into at most two parts, so a colon inside the class name stays in the
                    // value.
                    className = line.Split(':', 2)[1].Trim();
                }
                else if (line.StartsWith("Function type:", StringComparison.Ordinal))
                {
                    functionType = line.Split(':', 2)[1].Trim();
                }
            }

            result.Add(new HiveFunction
            {
                UniqueId = HiveNaming.FunctionKey(fdb, fname), ParentKey = HiveNaming.DatabaseKey(fdb),
                Name = HiveNaming.CapName(fname), ClassName = className, FunctionType = functionType ?? "PERSISTENT", Owner = null
            });
        }

        return result;
    }

    private (string Name, string Path) SaveEntity(List<object?[]> rows, HiveEntityKey entityKey)
    {
        // File name comes from the entity key with a .json extension; an existing file of that
        // name is overwritten.
        var path = Path.ChangeExtension(Path.Combine(outPath, entityKey.Name), "json");
        using (var sw = File.CreateText(path))
        using (var writer = new JsonTextWriter(sw) { Formatting = Formatting.Indented })
        {
            var serializer = new JsonSerializer();
            serializer.Serialize(writer, rows);
            logger.LogInformation("Wrote {Count} rows to {File}", rows.Count, entityKey.Name);
            return (entityKey.Name, path);
        }
    }

    internal sealed record ScanOutput(
        IReadOnlyList<HiveDatabase> Databases,
        IReadOnlyList<HiveTable> Tables,
        IReadOnlyList<HiveView> Views,
        IReadOnlyList<HiveTableColumn> TableColumns,
        IReadOnlyList<HiveViewColumn> ViewColumns,
        IReadOnlyList<HivePartition> Partitions,
        IReadOnlyList<HiveFunction> Functions,
        IReadOnlyList<HiveRelation> Relations);

    private sealed record WorkItem(string Db, string DbKey, string Name);
}
