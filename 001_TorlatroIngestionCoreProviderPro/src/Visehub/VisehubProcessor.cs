/*
 * Turns the REST payloads of one scan into site, `sap_object` and field rows and writes each
 * entity list as a JSON file. Process runs four steps in order: Load fetches the fixed endpoint
 * list, derives program and source ids from those payloads and fetches the id-parametrized
 * endpoints; Build reconciles every payload into the `_sites`, `_sapObjects` and `_fields` lists;
 * Check validates the built rows; Write serializes them. Build appends to instance lists and never
 * clears them, so one instance serves one Process call. Problems that would make the output
 * incomplete or destructive throw a scan exception; softer ones are recorded in Warnings, Skipped
 * or Notes and also logged.
 */
using System.Globalization;
using System.Text;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Visehub.Entity;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Logging;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Visehub;

/// <summary>
/// What one Visehub DMW scan learned, extracted and written as JSON.
/// </summary>
internal sealed class VisehubProcessor
{
    /// <summary>
    /// Passed as the tag of the single ingestion-log entry that IngestionLog writes at the end of
    /// Process.
    /// </summary>
    public const string LogTag = "Visehub DMW";

    /// <summary>`scorecard.dimensions.*` in pinned order.</summary>
    public static readonly string[] Dimensions =
        { "completeness", "validity", "conformity", "consistency", "uniqueness" };

    /// <summary>chart key -> display name, contract section 2.4.</summary>
    public static readonly IReadOnlyDictionary<string, string> DimensionLabels =
        new Dictionary<string, string>
        {
            ["completeness"] = "Completeness",
            ["validity"] = "Validity",
            ["conformity"] = "Conformity",
            ["consistency"] = "Consistency",
            ["uniqueness"] = "Uniqueness",
        };

    /// <summary>contract sections 2.2 and 2.3: `M` Mandatory / `O` Optional / other raw</summary>
    private static readonly Dictionary<string, string> RequirementLabels =
        new() { ["M"] = "Mandatory", ["O"] = "Optional" };

    /// <summary>
    /// The pinned list; the endpoints that need a program or source id are in <see cref="ParamEndpoints"/>.
    /// </summary>
    private static readonly (string Name, string Path, bool Required)[] Endpoints =
    {
        ("sites", "reports/sites/", true),
        ("clients", "reports/clients/", true),
        ("custom_site", "reports/object_list/custom_site/", true),
        ("sap_object_list", "manager/sap_object_list/", true),
        ("object_list_sap", "reports/object_list/sap_object/", false),
        ("scorecard", "reports/scorecard/", true),
        ("validation_rules", "reports/validation_rules/", true),
        ("rules_catalog", "reports/validation_rules/catalog/", true),
        ("history_fields", "reports/validation_history_fields/", true),
        ("validation_run", "reports/validation_run/", true),
        ("progress", "reports/progress/", true),
    };

    /// <summary>Fetched with resolved ids ("fetched once per site and scan unit", §1.2).</summary>
    private static readonly (string Key, string Path, string Param)[] ParamEndpoints =
    {
        ("week_chart", "reports/dashboard/summary-bar-chart/", "program"),
        ("cells", "reports/cleansing_progress/overview-with-scope/", "program"),
        ("run_summary", "reports/validation_run/summary/", "source"),
    };

    private readonly VisehubApiClient _client;
    private readonly string _host;
    private readonly string _site;
    /// <summary>
    /// When set, Build uses this id as the client instead of requiring `reports/clients/` to return
    /// exactly one row.
    /// </summary>
    private readonly long? _clientOverride;
    /// <summary>
    /// A positive value makes Build fail when fewer visible `sap_object` rows are found; null or a
    /// value of zero or less turns the check off.
    /// </summary>
    private readonly int? _minSapObjects;
    /// <summary>
    /// Directory that Write creates if needed and fills with one JSON file per entity.
    /// </summary>
    private readonly string _outPath;
    private readonly ILogger _logger;
    private readonly IIngestionLogger _ingestionLogger;

    /// <summary>
    /// Set by Build from the override or the single client row; while it is null, ReportUrl returns
    /// null, so report and web URLs on objects are null.
    /// </summary>
    private long? _clientId;                  // reports/clients/ has no site reference
    private string _clientName;
    /// <summary>
    /// Built rows: Build adds to these lists, Check reads them and Write serializes them in entity
    /// order.
    /// </summary>
    private readonly List<VisehubSite> _sites = new();
    private readonly List<VisehubSapObject> _sapObjects = new();
    private readonly List<VisehubField> _fields = new();
    private readonly List<VisehubRelationEntity> _relations = new();

    /// <summary>
    /// Every Warn message lands here; Process puts the count and the first five into the completion
    /// log entry.
    /// </summary>
    public List<string> Warnings { get; } = new();
    /// <summary>
    /// Skip messages: rows dropped because they lack an id or point at an object outside the
    /// visible set.
    /// </summary>
    public List<string> Skipped { get; } = new();
    /// <summary>
    /// Informational messages such as an object with no scorecard row or unused history rows.
    /// </summary>
    public List<string> Notes { get; } = new();
    /// <summary>
    /// Request id to status text, written by FetchAndLog for every fetch, successful or not, with
    /// ordinal key comparison.
    /// </summary>
    public Dictionary<string, string> EndpointResults { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Host and site are copied from the client once; `_host` and `_site` build object keys, URLs
    /// and the domain match in IsSite.
    /// </summary>
    public VisehubProcessor(VisehubApiClient client, long? clientOverride, int? minSapObjects,
        string outPath, ILogger logger, IIngestionLogger ingestionLogger)
    {
        _client = client;
        _host = client.Host;
        _site = client.Site;
        _clientOverride = clientOverride;
        _minSapObjects = minSapObjects;
        _outPath = outPath;
        _logger = logger;
        _ingestionLogger = ingestionLogger;
    }

    /// <summary>
    /// The order is fixed: Load fills the payloads Build needs, Build fills the lists that Check
    /// and Write read, and a failed Check throws before any file is written.
    /// </summary>
    public async Task<IReadOnlyCollection<(string Entity, string FilePath)>> Process(CancellationToken ct = default)
    {
        var data = await Load(ct);
        Build(data);

        // Check returns every problem it finds instead of stopping at the first, so the exception
        // message lists them all.
        var problems = Check();
        if (problems.Count > 0)
        {
            throw new VisehubScanException("self-check failed: " + string.Join("; ", problems));
        }

        // Files are written only after Build and Check have passed, so a failing scan leaves
        // earlier output files untouched.
        var files = Write();
        // IngestionLog catches its own failures, so a log problem at this point cannot fail a scan
        // whose files are already written.
        await IngestionLog(SeverityEnum.Information,
            $"Visehub DMW scan complete ({_host}/{_site}/): {_sites.Count} site, {_sapObjects.Count} SAP objects, {_fields.Count} fields; "
            + $"{_client.Gets} GETs, {_client.TokenExchanges} token exchange(s)"
            + (Warnings.Count > 0 ? $"; {Warnings.Count} warning(s): " + string.Join(" | ", Warnings.Take(5)) : ""));
        return files;
    }

    // --- load -----------------------------------------------------------------------------

    private async Task<LoadedData> Load(CancellationToken ct)
    {
        // Holds the fixed-endpoint payloads by name and the parametrized payloads by name and id.
        var data = new LoadedData();
        // Collects required failures from both fetch phases, so one exception at the end names
        // every missing endpoint instead of only the first.
        var failed = new List<string>();
        foreach (var (key, path, required) in Endpoints)
        {
            // An unavailable endpoint is stored as null; only `object_list_sap` is optional, and
            // Build checks it for null before reading it.
            data.Main[key] = await FetchAndLog(path, null, required);
        }

        (SortedSet<long> Program, SortedSet<long> Source) ids;
        // ParamIds calls ListRows, which throws on an incomplete envelope; catching here turns
        // that into a failure entry and lets the loop below run with empty id sets.
        try
        {
            ids = ParamIds(data.Main);
        }
        catch (VisehubScanException ex)
        {
            ids = (new SortedSet<long>(), new SortedSet<long>());
            // Recorded as a failure, not rethrown, so the final exception also lists any required
            // endpoints that were unavailable.
            failed.Add("cannot derive the program/source ids for the parametrized endpoints: " + ex.Message);
        }

        // Each key gets a map even when no ids were found, because Build indexes
        // `ByParam["cells"]`, `["week_chart"]` and `["run_summary"]` directly.
        foreach (var (key, path, param) in ParamEndpoints)
        {
            var map = new Dictionary<long, JToken>();
            // `program` ids feed the week chart and cells endpoints, `source` ids the run summary;
            // the sorted sets hold each id once, so each is fetched once and in ascending order.
            foreach (var id in param == "program" ? ids.Program : ids.Source)
                map[id] = await FetchAndLog(path, (param, id), true);
            data.ByParam[key] = map;
        }

        // Thrown after both phases so that every unavailable endpoint, including the id derivation
        // failure, appears in one message.
        if (failed.Count > 0)
        {
            throw new VisehubScanException("required endpoint(s) unavailable: " + string.Join("; ", failed));
        }

        return data;

        // Only the endpoint-unavailable exception is caught; any other failure from the client
        // leaves Load at once.
        async Task<JToken> FetchAndLog(string path, (string Param, long Value)? param, bool required)
        {
            // The request id identifies path plus optional parameter and is the key in
            // EndpointResults and in failure messages.
            var trail = VisehubScope.RequestId(path, param);
            try
            {
                var payload = await _client.FetchAsync(path, param, ct);
                // Summarizes the payload shape: an object with a `rules` array of 12 gives "200,
                // rules 12", one with a `meta` object whose total_count is 40 gives "200,
                // total_count 40", a bare array of 3 gives "200, bare list of 3", anything else
                // "200, object".
                EndpointResults[trail] = payload is JObject o
                    ? (o["rules"] is JArray r ? $"200, rules {r.Count}"
                        : o["meta"] is JObject m ? $"200, total_count {m["total_count"]}" : "200, object")
                    : payload is JArray a ? $"200, bare list of {a.Count}" : "200, object";
                return payload;
            }
            catch (VisehubEndpointUnavailableException ex)
            {
                EndpointResults[trail] = $"unavailable ({ex.Message})";
                // A required failure is collected for the exception at the end of Load; an
                // optional one only warns, and the null it returns makes Build skip the
                // cross-check that uses it.
                if (required)
                {
                    failed.Add($"{trail}: {ex.Message}");
                }
                else
                {
                    Warn($"optional endpoint {trail} unavailable ({ex.Message}); cross-check skipped");
                }
                return null;
            }
        }
    }

    /// <summary>(program ids, source ids) a scan needs, and only those ([api-contract §2.3]).</summary>
    private (SortedSet<long> Program, SortedSet<long> Source) ParamIds(Dictionary<string, JToken> data)
    {
        // Sorted sets deduplicate the ids and fix the fetch order.
        var programIds = new SortedSet<long>();
        var sourceIds = new SortedSet<long>();

        // the program of the lowest-id custom_site/ row for this domain, contract section 2.3 item 2
        if (data["custom_site"] != null)
        {
            // Only rows whose `domain` is the same string as the configured site count.
            var rows = ListRows("reports/object_list/custom_site/", data["custom_site"])
                .Where(c => IsSite(c["domain"])).ToList();
            if (rows.Count > 0)
            {
                // MinById is only reached with at least one row; a row whose `program` ref has no
                // id adds nothing, which leaves the program-scoped endpoints unfetched.
                if (MinById(rows)["program"].RefId() is { } p) programIds.Add(p);
            }
        }

        // the source of a validation_id that IS on the scorecard of a visible sap_object
        if (data["sap_object_list"] != null && data["scorecard"] != null && data["validation_run"] != null)
        {
            // The visible object ids; a row without id adds null, which matches no scorecard
            // object below.
            var visible = ListRows("manager/sap_object_list/", data["sap_object_list"])
                .Select(r => r["id"].RefId()).ToHashSet();
            // Validation history ids of scorecard rows whose object is visible, with null ids left
            // out.
            var scored = ListRows("reports/scorecard/", data["scorecard"])
                .Where(r => visible.Contains(r["object"].RefId()))
                .Select(r => r["validation_history"].RefId()).Where(v => v != null)
                .ToHashSet();
            foreach (var r in ListRows("reports/validation_run/", data["validation_run"]))
            {
                // A run contributes its source id only when its validation history is on a visible
                // object's scorecard and it has a source id.
                if (scored.Contains(r["validation_history_id"].RefId())
                    && r["source_id"].RefId() is { } s)
                {
                    sourceIds.Add(s);
                }
            }
        }

        return (programIds, sourceIds);
    }

    // --- envelopes (the exception rule) ----------------------------------------------------

    /// <summary>A <c>*</c> list payload as rows; refuses a page it cannot complete.</summary>
    internal static List<JObject> ListRows(string path, JToken payload)
    {
        // A bare array is accepted without a count check; non-object entries are dropped.
        if (payload is JArray bare)
        {
            return bare.OfType<JObject>().ToList();
        }

        // For the envelope form, the three checks below make a truncated or paginated list throw
        // instead of yielding a partial row set.
        if (payload is JObject o && o["objects"] is JArray objects)
        {
            var meta = o["meta"] as JObject;
            var total = meta?["total_count"];
            // A missing total_count, a null or a string such as "40" all fail here.
            if (total is not { Type: JTokenType.Integer })
            {
                throw new VisehubScanException($"{path}: envelope without an integer meta.total_count");
            }
            // The count compares all entries of `objects`, before non-object entries are dropped,
            // with total_count: 25 objects and total_count 40 throws.
            if (objects.Count != total.Value<long>())
            {
                throw new VisehubScanException(
                    $"{path}: {objects.Count} objects but total_count {total}; refusing a partial list");
            }
            // A non-empty string, a non-zero number, true or a non-empty container in `meta.next`
            // throws; null, "" or 0 pass.
            if (IsTruthyValue(meta!["next"]))
            {
                throw new VisehubScanException($"{path}: meta.next is set; the contract says lists are complete");
            }
            return objects.OfType<JObject>().ToList();
        }

        // Any other shape, including a null payload, throws with a type label from PyTypeName.
        throw new VisehubScanException($"{path}: unexpected payload shape {PyTypeName(payload)}");
    }

    /// <summary>`reports/validation_rules/catalog/` wrapper.</summary>
    internal static List<JObject> CatalogRules(string path, JToken payload)
    {
        // The catalog must be an object whose `rules` is an array; a bare list is not accepted
        // here.
        if (!(payload is JObject o && o["rules"] is JArray rules))
        {
            throw new VisehubScanException($"{path}: no `rules` array");
        }
        // A truthy error_message fails the scan even when `rules` is present.
        if (IsTruthyValue(o["error_message"]))
        {
            throw new VisehubScanException($"{path}: error_message '{VisehubValues.Str(o["error_message"])}'");
        }
        var total = o["total"];
        // The total is optional: a missing or non-integer total skips the count check, while an
        // integer one must match, so 12 rules with total 15 throws.
        if (total is { Type: JTokenType.Integer } && rules.Count != total.Value<long>())
        {
            throw new VisehubScanException($"{path}: {rules.Count} rules but total {total}");
        }
        return rules.OfType<JObject>().ToList();
    }

    // --- build ------------------------------------------------------------------------------

    private bool IsSite(JToken domain)
    {
        // An ordinal string comparison; a null, numeric or missing domain never matches.
        return domain is { Type: JTokenType.String } && (string)domain == _site;
    }

    /// <summary>The lowest-id row: one deterministic pick from a list that may answer twice.</summary>
    private static JObject MinById(IEnumerable<JObject> rows)
    {
        // OrderBy is stable, so rows with equal IdKey keep their list order; First throws on an
        // empty sequence, and both callers check for rows first.
        return rows.OrderBy(r => r.IdKey()).First();
    }

    private string ReportUrl(long? sapObjectId)
    {
        // Either id missing gives null, which the object rows carry as both ReportUrl and WebUrl.
        if (sapObjectId == null || _clientId == null) return null;
        // With host H, site S, object id 17 and client 3 the result is
        // "H/S/objects/17?tab=files&client=3"; invariant formatting keeps digits free of culture
        // separators.
        return $"{_host}/{_site}/objects/{sapObjectId.Value.ToString(CultureInfo.InvariantCulture)}" +
               $"?tab=files&client={_clientId.Value.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// <c>scorecard.dimensions</c>, one value per contract dimension. A dimension the
    /// payload adds is warned about and not written: the contract has the five and no
    /// column for another one.
    /// </summary>
    private object[] Dims(JToken dimensions)
    {
        // The extra-name check only runs for an object; any other token skips it, and all five
        // results below are null.
        if (dimensions is JObject o)
        {
            // Names are sorted ordinally so the warning text is the same from run to run.
            var extra = o.Properties().Select(p => p.Name)
                .Where(n => !Dimensions.Contains(n)).Order(StringComparer.Ordinal).ToList();
            if (extra.Count > 0)
            {
                Warn($"scorecard has dimensions outside the contract: [{string.Join(", ", extra)}] (append candidates)");
            }
        }

        // The result always has exactly five entries in Dimensions order, because Build reads
        // indexes 0 to 4; a missing dimension or one that is not an object gives null at its
        // position.
        return Dimensions.Select(k => (dimensions as JObject)?[k] is JObject d ? d["score"].Num() : null)
            .ToArray();
    }

    /// <summary>api-contract section 2.4: not a `records` total or another number.</summary>
    internal static string FailingRules(JToken dimensions)
    {
        // A missing or non-object dimensions token means no failing-rules text, not an empty
        // string.
        if (!(dimensions is JObject d))
        {
            return null;
        }

        var output = new List<string>();
        // Output is grouped by dimension in Dimensions order; only the rows within one dimension
        // are sorted.
        foreach (var dim in Dimensions)
        {
            // A dimension without an object section or a `top_rules` array contributes nothing.
            if (!(d[dim] is JObject section) || !(section["top_rules"] is JArray top))
            {
                continue;
            }
            var rows = new List<(object Records, string RuleId, string Text)>();
            foreach (var r in top.OfType<JObject>())
            {
                var records = r["records"].Num();
                // Rules whose record count is zero are left out.
                if (VisehubValues.NumIsZero(records))
                {
                    continue;
                }
                var ruleId = r["rule_id"].Text() ?? "(no rule id)";
                var desc = r["description"].NormDesc();
                // The description is appended only when non-empty and different from the rule id,
                // and the count only when present: rule R1 with description "x" and 9 records
                // under validity gives "validity: R1 - x (9)".
                rows.Add((records, ruleId, $"{dim}: {ruleId}" + (desc is { Length: > 0 } && desc != ruleId ? $" - {desc}" : "")
                    + (records != null ? $" ({records.NumText()})" : "")));
            }

            // Sorting happens per dimension, before the texts are added to the output.
            rows.Sort(FailingRuleOrder);
            output.AddRange(rows.Select(x => x.Text));
        }

        // Lines are joined with newlines; a result with no lines is null.
        return output.Count > 0 ? string.Join("\n", output) : null;
    }

    /// <summary>Larger count first, ties by rule_id then by the final text.</summary>
    private static int FailingRuleOrder((object Records, string RuleId, string Text) a,
        (object Records, string RuleId, string Text) b)
    {
        // Records hold either a long or a double, and the cast covers the double case.
        static double AsDouble(object n) => n is long l ? l : (double)n;

        var aN = IsNullOrNaN(a.Records);
        var bN = IsNullOrNaN(b.Records);
        // Exactly one missing count: that row goes after the other.
        if (aN != bN)
        {
            return aN ? 1 : -1;                 // a null count sorts last
        }

        if (!aN)
        {
            // Arguments are reversed for a descending order: with a=9 and b=5, 5.CompareTo(9) is
            // -1, so the 9 row comes first; two longs compare exactly, without converting to
            // double.
            var countCmp = a.Records is long aL && b.Records is long bL
                ? bL.CompareTo(aL)
                : AsDouble(b.Records).CompareTo(AsDouble(a.Records));
            if (countCmp != 0)
            {
                return countCmp;
            }
        }

        // Equal or missing counts fall back to an ordinal rule id comparison, then to the full
        // text, so the order does not depend on input order.
        var ruleCmp = string.CompareOrdinal(a.RuleId, b.RuleId);
        return ruleCmp == 0 ? string.CompareOrdinal(a.Text, b.Text) : ruleCmp;
    }

    /// <summary>A missing number: null or NaN.</summary>
    internal static bool IsNullOrNaN(object n)
    {
        // Both null and a NaN double count as a missing count in FailingRuleOrder.
        return n == null || n is double d && double.IsNaN(d);
    }

    /// <summary>
    /// Steps run in a fixed order because later ones use earlier results: client, site row, custom
    /// row and scorecard, then the visible object set, the scorecard index, the gap check, runs,
    /// labels, field rows, and last the per-object facts; any scan exception thrown here stops
    /// Process before Check and Write.
    /// </summary>
    internal void Build(LoadedData data)
    {
        var kSite = VisehubValues.KSite(_site);

        // The clients list is read even with an override, because the client name is looked up in
        // it.
        var clients = ListRows("reports/clients/", data.Main["clients"]);
        if (_clientOverride != null)
        {
            _clientId = _clientOverride;
        }
        else
        {
            // Zero or several clients without an override leaves the client id null, which only
            // nulls the URLs instead of failing the scan.
            if (clients.Count == 1)
            {
                _clientId = clients[0]["id"].RefId();
            }
            else
            {
                Warn($"cannot pick a DMW client ({clients.Count} returned, none configured); report_url and web_url on SAP objects are null");
            }
        }
        // An override id that is absent from the list gives a null name and the warning below.
        var client = _clientId != null
            ? clients.FirstOrDefault(c => c["id"].RefId() == _clientId)
            : null;
        _clientName = client == null ? null : VisehubValues.Text(client["name"]);
        if (_clientId != null && _clientName == null)
        {
            Warn($"client {_clientId} is not in reports/clients/");
        }

        // Sorted by IdKey, so with several matching sites the first one used is the lowest id.
        var sites = ListRows("reports/sites/", data.Main["sites"]).Where(s => IsSite(s["domain"])).OrderBy(s => s.IdKey()).ToList();
        if (sites.Count == 0)
        {
            // The message lists every domain the sites list returned, to show which domains the
            // key can see.
            throw new VisehubScanException(
                $"reports/sites/ has no site with domain '{_site}' (domains: [" +
                string.Join(", ", ListRows("reports/sites/", data.Main["sites"]).Select(s => VisehubValues.Str(s["domain"]))) + "])");
        }
        if (sites.Count > 1)
        {
            Warn($"{sites.Count} sites have domain '{_site}'; using the lowest id");
        }
        var siteRow = sites[0];

        // An empty JObject stands in when no custom row matches, so the lookups below yield null
        // tokens and null program fields instead of throwing.
        var custom = ListRows("reports/object_list/custom_site/", data.Main["custom_site"]).Where(c => IsSite(c["domain"])).ToList();
        var customRow = custom.Count > 0 ? MinById(custom) : new JObject();
        if (custom.Count == 0)
        {
            Warn($"reports/object_list/custom_site/ has no row for domain '{_site}'; program_name, program_id and the program-scoped SAP Object fields (valid cells, week over week) are null");
        }
        // A null program id also leaves the cells and week chart data unread further down.
        var programId = customRow["program"].RefId();

        var scorecardPayload = data.Main["scorecard"];
        // The same payload serves as a list envelope for the rows and, below, as the source of the
        // site block and declared dimensions.
        var scorecard = ListRows("reports/scorecard/", scorecardPayload);
        var scorecardSite = VisehubValues.Get(scorecardPayload, "site") as JObject ?? new JObject();
        // The declared list must equal the five names in the same order; a non-string entry
        // becomes null and counts as a difference, but the result is only a warning.
        if (VisehubValues.Get(scorecardPayload, "dimensions") is JArray dimsList
            && !dimsList.Select(x => x.Type == JTokenType.String ? (string)x : null).SequenceEqual(Dimensions))
        {
            Warn($"scorecard dimensions {dimsList.ToString(Newtonsoft.Json.Formatting.None)} differ from the contract");
        }
        // Site-level scores come from the site block; a missing block gives an empty object and
        // five nulls.
        var dims = Dims(scorecardSite["dimensions"]);

        // The site is the root row with no parent; its name is chosen by CapName from the sites
        // row name, the custom row's site_name and the slug, passed in that order.
        _sites.Add(new VisehubSite
        {
            ObjectKey = kSite,
            ParentObjectKey = null,
            Name = VisehubValues.CapName(
                NameCandidate(siteRow["name"]),
                NameCandidate(customRow["site_name"]),
                _site),
            SiteId = siteRow["id"].RefId(),
            SiteSlug = _site,
            System = VisehubValues.Text(siteRow["system"]),
            ProgramName = VisehubValues.Text(customRow["program_name"]),
            ProgramId = programId,
            ClientId = _clientId,
            ClientName = _clientName,
            HealthScore = VisehubValues.Num(scorecardSite["overall"]),
            Records = VisehubValues.Num(scorecardSite["records"]),
            ValidRecords = VisehubValues.Num(scorecardSite["valid"]),
            MeasuredObjects = VisehubValues.Num(scorecardSite["objects"]),
            CompletenessScore = dims[0],
            ValidityScore = dims[1],
            ConformityScore = dims[2],
            ConsistencyScore = dims[3],
            UniquenessScore = dims[4],
            WebUrl = $"{_host}/{_site}/",
        });

        // --- SAP objects ------------------------------------------------------------------
        var sapRows = new SortedDictionary<long, JObject>();   // sap_object id -> row
        // Rows are visited in IdKey order, so when an id repeats, the kept row is the
        // lowest-ordered one.
        foreach (var row in ListRows("manager/sap_object_list/", data.Main["sap_object_list"])
                     .OrderBy(r => r.IdKey()))
        {
            var sid = row["id"].RefId();
            if (sid == null)
            {
                Skip("sap_object_list row without id: " + Clip(row));
                continue;
            }
            // The sorted dictionary both deduplicates and later drives the per-object loop in
            // ascending id order.
            if (sapRows.ContainsKey(sid.Value))
            {
                Warn($"sap_object {sid} listed twice; keeping the first");
                continue;
            }
            sapRows[sid.Value] = row;
        }

        // the visibility envelope (contract section 1.3). Never a lower count - and never an
        // empty one: a full rebuild against zero visible objects would delete every one of them.
        if (sapRows.Count == 0)
        {
            // Zero visible objects always fails, whatever the configured minimum.
            throw new VisehubScanException(
                "manager/sap_object_list/ resolves to no visible SAP object; refusing an empty "
                + "catalog, which would delete every SAP object and field of this data source "
                + "(check the API key's visibility with Visehub)");
        }
        // The `is > 0` pattern makes a null or non-positive minimum skip this check; with a
        // minimum of 10 and 7 visible objects the scan throws.
        if (_minSapObjects is > 0 && sapRows.Count < _minSapObjects)
        {
            throw new VisehubScanException($"only {sapRows.Count} SAP object(s) visible, below MinSapObjects "
                + $"{_minSapObjects}; a narrower API key would delete the objects it no longer sees. "
                + $"Failing so Torlatro keeps the last good catalog");
        }

        // reports/object_list/sap_object/ restates the same id set
        if (data.Main["object_list_sap"] != null)
        {
            // A row without id adds null to this set, which can never equal the set of visible ids
            // and so triggers the warning.
            var claim = ListRows("reports/object_list/sap_object/", data.Main["object_list_sap"])
                .Select(r => r["id"].RefId()).ToHashSet();
            // A mismatch between the two lists only warns; the visible set from the manager list
            // stays in use.
            if (!claim.SetEquals(sapRows.Keys.Select(k => (long?)k)))
            {
                Warn($"manager/sap_object_list/ ids [{string.Join(", ", sapRows.Keys)}] != reports/object_list/sap_object/ ids " +
                     $"[{string.Join(", ", claim.Where(x => x != null).Order())}]");
            }
        }

        // scorecard rows by sap_object: a duplicate keeps the first row
        var score = new Dictionary<long, JObject>();
        // Builds the scorecard index: a row without object id warns, a row for an object outside
        // the visible set is skipped, and a repeated object keeps its first row.
        foreach (var s in scorecard)
        {
            var sid = s["object"].RefId();
            if (sid == null)
            {
                Warn("scorecard row without object.id: " + Clip(s));
            }
            else if (!sapRows.ContainsKey(sid.Value))
            {
                Skip($"scorecard row for sap_object {sid} ({VisehubValues.RefName(s["object"])}): not in manager/sap_object_list/");
            }
            else if (score.ContainsKey(sid.Value))
            {
                Warn($"scorecard lists sap_object {sid} twice; keeping the first");
            }
            else
            {
                score[sid.Value] = s;
            }
        }
        // Object id to the validation history id of its scorecard row, which may be null; history
        // stats and runs below are matched against this id.
        var scorecardRun = score.ToDictionary(kv => kv.Key, kv => kv.Value["validation_history"].RefId());

        // {sap_object: {validation_history ids}}
        var validated = new Dictionary<long, HashSet<long?>>();
        // Gathers, for each visible object, the validation history ids that the history rows show;
        // a missing history object becomes an empty JObject, so such rows are ignored.
        foreach (var sh in ListRows("reports/validation_history_fields/", data.Main["history_fields"]))
        {
            var agg = sh["validation_history"] as JObject ?? new JObject();
            if (agg["sap_object"].RefId() is { } o && sapRows.ContainsKey(o))
            {
                if (!validated.TryGetValue(o, out var set))
                {
                    set = validated[o] = new HashSet<long?>();
                }
                // A missing history id adds null, so the set still counts as non-empty in the gap
                // check.
                set.Add(agg["id"].RefId());
            }
        }

        // validated but not scored: a gap, not "no measurement" (contract section 2.3 item 5)
        var gap = sapRows.Keys.Where(sid => !score.ContainsKey(sid)
            && validated.TryGetValue(sid, out var h) && h.Count > 0).ToList();
        // A validated object with no scorecard row fails the whole scan; an object with neither
        // gets null health fields and a note later on.
        if (gap.Count > 0)
        {
            // Ids inside the message are sorted and nulls are left out; when only null ids exist,
            // the message says "(no id)".
            throw new VisehubScanException($"reports/scorecard/ has no row for SAP object(s) " +
                                           string.Join(", ", gap.Select(sid => $"{sid} " +
                                                                               $"'{VisehubValues.Text(sapRows[sid]["name"]) ?? ""}' " +
                                                                               $"(validation_history_fields shows validation " +
                                                                               (validated[sid].Where(v => v != null).Order().Any()
                                                                                   ? "[" + string.Join(", ",
                                                                                       validated[sid].Where(v => v != null).Order()) + "]"
                                                                                   : "(no id)") + ")")) +
                                           ": a validation exists, so this is a scorecard gap, not 'no measurement'. " +
                                           "Failing the scan so Torlatro keeps the last good values (DQ-APP-DESIGN section 2.3 item 5)");
        }

        // --- validation_run ----------------------------------------------------------------
        var runs = ListRows("reports/validation_run/", data.Main["validation_run"]);
        // Runs without a validation history id are left out of the groups but stay in `runs`,
        // which RunHealth searches.
        var runGroups = new Dictionary<long, List<JObject>>();
        foreach (var api in runs)
        {
            if (api["validation_history_id"].RefId() is { } v)
            {
                if (!runGroups.TryGetValue(v, out var runList))
                {
                    runList = runGroups[v] = new List<JObject>();
                }
                runList.Add(api);
            }
        }

        // --- field catalog -----------------------------------------------------------------
        // reports_label is the most frequent sap_object_name in validation_rules and the catalog
        var labels = new Dictionary<long, Dictionary<string, int>>();
        // Counts how often each label is given for an object id; a null id or an empty label is
        // not counted.
        void NoteLabel(long? i, string label)
        {
            if (i == null || string.IsNullOrEmpty(label)) return;
            if (!labels.TryGetValue(i.Value, out var c)) { c = labels[i.Value] = new Dictionary<string, int>(StringComparer.Ordinal); }
            c[label] = c.GetValueOrDefault(label) + 1;
        }

        // Returns null for an object whose label was never counted.
        string ModeReportsLabel(long i)
             => labels.TryGetValue(i, out var c) ? VisehubProcessor.MostFrequent(c) : null;
        var apiRules = ListRows("reports/validation_rules/", data.Main["validation_rules"]);
        // CatalogRules throws on a malformed catalog, so this fails the scan before any field row
        // is built.
        var rulesCatalog = CatalogRules("reports/validation_rules/catalog/", data.Main["rules_catalog"]);
        // Labels from the rules list and the catalog are counted together: "A" twice in the rules
        // and "B" once in the catalog gives "A" for that object.
        foreach (var row in apiRules)
        {
            NoteLabel(row["sap_object"].RefId(), VisehubValues.Text(row["sap_object_name"]));
        }
        foreach (var row in rulesCatalog)
        {
            NoteLabel(row["sap_object_id"].RefId(), VisehubValues.Text(row["sap_object_name"]));
        }
        // The warnings come in ascending object id order, which keeps the Warnings list stable.
        foreach (var (i, c) in labels.OrderBy(kv => kv.Key))
        {
            if (c.Count > 1)
            {
                Warn($"sap_object {i} has {c.Count} reports labels [{string.Join(", ", c.Keys.Order(StringComparer.Ordinal))}]; using the most frequent");
            }
        }

        var catalog = new Dictionary<long, JObject>();
        foreach (var row in rulesCatalog)
        {
            // TryAdd keeps the first catalog row for each rule id, and rows without id are
            // dropped.
            if (row["id"].RefId() is { } i) catalog.TryAdd(i, row);
        }

        // Key is (object id, field name); each key holds one history row whose stats feed the
        // field row of the same name.
        var stats = new Dictionary<(long, string), JObject>();   // (sap_object, field name) -> stats row
        var worksheets = new Dictionary<long, Dictionary<string, int>>();
        // Counts history rows that were not used, by reason; a sorted dictionary with ordinal keys
        // keeps the note text stable.
        var historyWorksheet = new SortedDictionary<string, int>(StringComparer.Ordinal);
        // Ordered by IdKey, so when a field name repeats, the row kept is the lowest-ordered one.
        foreach (var row in ListRows("reports/validation_history_fields/", data.Main["history_fields"]).OrderBy(r => r.IdKey()))
        {
            var v = row["validation_history"] as JObject ?? new JObject();
            var vId = v["id"].RefId();
            var o = v["sap_object"].RefId();
            // A non-string field name becomes null and the row is counted under "no field name".
            var name = row["field"] is JObject f && f["name"] is { Type: JTokenType.String } ? (string)f["name"] : null;
            if (o == null || !sapRows.ContainsKey(o.Value))
            {
                historyWorksheet["sap object not visible"] = historyWorksheet.GetValueOrDefault("sap object not visible") + 1;
                continue;
            }
            // history_fields serves the whole accessible program: only the object's
            // scorecard validation is in scope (contract section 2.5)
            if (vId == null || vId != scorecardRun.GetValueOrDefault(o.Value))
            {
                // Rows of any other validation, including those whose object has no scorecard run,
                // are counted and ignored.
                historyWorksheet["not the object's scorecard validation"] = historyWorksheet.GetValueOrDefault("not the object's scorecard validation") + 1;
                continue;
            }
            // Worksheets are counted before the field name check, so a row without a name still
            // adds to its object's worksheet count.
            if (row["worksheet"] is { } w0 && VisehubValues.Text(w0) is { } w)
            {
                if (!worksheets.TryGetValue(o.Value, out var ws))
                {
                    ws = worksheets[o.Value] = new Dictionary<string, int>(StringComparer.Ordinal);
                }
                ws[w] = ws.GetValueOrDefault(w) + 1;
            }
            if (string.IsNullOrEmpty(name))
            {
                historyWorksheet["no field name"] = historyWorksheet.GetValueOrDefault("no field name") + 1;
                continue;
            }
            if (stats.ContainsKey((o.Value, name)))
            {
                Warn($"validation_history_fields: field '{name}' twice in validation {vId}; keeping the lowest id");
                continue;
            }
            stats[(o.Value, name)] = row;
        }
        // Unused rows only produce a note, not a warning.
        if (historyWorksheet.Count > 0)
        {
            Note("validation_history_fields rows not used: " + string.Join(", ", historyWorksheet.Select(kv => $"{kv.Key} {kv.Value}")));
        }

        var rulesCount = new Dictionary<long, long>();
        var skippedFields = new Dictionary<long, int>();
        int skippedNoObj = 0;
        var seenRule = new HashSet<long>();
        var matchedStats = new HashSet<(long, string)>();
        // Rules are visited in IdKey order, so the first of two rows with the same id is the one
        // kept.
        foreach (var row in apiRules.OrderBy(r => r.IdKey()))
        {
            var key = row["id"].RefId();
            var o = row["sap_object"].RefId();
            if (key == null)
            {
                Skip("validation_rules row without id: " + Clip(row));
                continue;
            }
            // Only accepted rules enter seenRule, so a repeated id of a rule on a hidden object is
            // counted again as skipped instead of warned about.
            if (seenRule.Contains(key.Value)) { Warn($"validation_rules id {key} listed twice; keeping the first"); continue; }
            // Rules of hidden objects are only counted here and reported in one summary per object
            // after the loop.
            if (o == null || !sapRows.ContainsKey(o.Value))
            {
                if (o == null) skippedNoObj++;
                else skippedFields[o.Value] = skippedFields.GetValueOrDefault(o.Value) + 1;
                continue;
            }
            seenRule.Add(key.Value);
            // The per-object count becomes FieldCount on the object row.
            rulesCount[o.Value] = rulesCount.GetValueOrDefault(o.Value) + 1;

            var log = VisehubValues.RuleItems(row);
            // The status code becomes the field's requirement code.
            var max = VisehubValues.Text(row["status"]);
            // No catalog row gives an empty JObject, so the catalog-based fields below are null.
            var msg = catalog.GetValueOrDefault(key.Value) ?? new JObject();
            // A catalog row that names another object only warns; the rules list object stays the
            // parent.
            if (msg.Count > 0 && msg["sap_object_id"].RefId() is { } cs && cs != o.Value)
            {
                Warn($"catalog rule {key}: sap_object_id {cs} != validation_rules {o}");
            }
            var name = row["name"] is { Type: JTokenType.String } ? (string)row["name"] : null;
            // Stats join by (object, exact field name); a non-string name matches nothing, and
            // every used key is recorded for the orphan check.
            var stat = name != null ? stats.GetValueOrDefault((o.Value, name)) : null;
            var sObj = stat?["stats"] as JObject ?? new JObject();
            if (stat != null)
            {
                matchedStats.Add((o.Value, name!));
            }

            // Requirement maps "M" to "Mandatory" and "O" to "Optional" and keeps other codes as
            // they are, so "C" stays "C"; the stats-based fields are null when no history row
            // matched.
            _fields.Add(new VisehubField
            {
                ObjectKey = VisehubValues.KField(_site, key.Value),
                ParentObjectKey = VisehubValues.KSapObject(_site, o.Value),
                Name = VisehubValues.CapName(NameCandidate(row["name"]), NameCandidate(row["display_name"]),
                    $"(unnamed field {key.Value.ToString(CultureInfo.InvariantCulture)})"),
                FieldId = key.Value,
                DisplayName = VisehubValues.Text(row["display_name"]),
                Description = VisehubValues.Text(row["description"]),
                DataType = VisehubValues.Text(row["type"]),
                Length = VisehubValues.Num(row["length"]),
                RequirementCode = max,
                Requirement = max == null ? null : RequirementLabels.GetValueOrDefault(max, max),
                Dictionary = VisehubValues.Text(row["dictionary"]),
                DictionaryLink = VisehubValues.Text(row["dictionary_link"]),
                DocumentationUrl = VisehubValues.Text(row["documentation_url"]),
                RuleType = VisehubValues.Text(msg["rule_type_label"]) ?? VisehubValues.Text(msg["rule_type"]),
                RulesCount = VisehubValues.Num(msg["rules_count"]),
                RuleText = log.Count > 0 ? string.Join("\n", log) : null,
                Worksheet = stat != null ? VisehubValues.Text(stat["worksheet"]) : null,
                HealthScore = VisehubValues.Num(sObj["valid_percent"]),
                ErrorsPercent = VisehubValues.Num(sObj["errors_percent"]),
                RowsCount = VisehubValues.Num(sObj["rows_count"]),
                ValidCount = VisehubValues.Num(sObj["valid_count"]),
                ErrorsCount = VisehubValues.Num(sObj["errors_count"]),
                ValidationId = stat?["validation_history"].RefId(),
            });
        }

        // One skip entry per hidden object, in ascending id order.
        foreach (var (o, n) in skippedFields.OrderBy(kv => kv.Key))
        {
            Skip($"{n} field(s) of sap_object {o}: not in manager/sap_object_list/");
        }
        if (skippedNoObj > 0)
        {
            // Rules with no object id at all are reported as object "None".
            Skip($"{skippedNoObj} field(s) of sap_object None: not in manager/sap_object_list/");
        }

        // History stats that no field used; a mismatch in names shows up here.
        var orphans = stats.Keys.Where(k => !matchedStats.Contains(k)).ToList();
        if (orphans.Count > 0)
        {
            Warn($"validation_history_fields stats with no field in validation_rules: [{string.Join(", ", orphans.Order())}]");
        }

        // Rules of visible objects whose id is missing or not in the catalog; only the first ten
        // ids go into the warning text.
        var catalogOrphans = apiRules
            .Where(r => r["id"].RefId() is not { } i || !catalog.ContainsKey(i))
            .Where(r => r["sap_object"].RefId() is { } o2 && sapRows.ContainsKey(o2))
            .Select(r => r["id"].RefId()).ToList();
        if (catalogOrphans.Count > 0)
        {
            Warn($"{catalogOrphans.Count} field(s) not in validation_rules/catalog/: [{string.Join(", ", catalogOrphans.Take(10))}]");
        }

        // --- SAP object facts -------------------------------------------------------------
        var cells = programId == null ? null : data.ByParam["cells"].GetValueOrDefault(programId.Value);
        var cellsById = CellsByObject(cells, siteRow["id"].RefId());
        var week = programId == null ? null : data.ByParam["week_chart"].GetValueOrDefault(programId.Value);
        // The week chart is matched first by the sites row name, then by the custom row's
        // site_name.
        var (weekSite, weekStart) = WeekByName(week,
            new[] { VisehubValues.Text(siteRow["name"]), VisehubValues.Text(customRow["site_name"]) });

        // summary-bar-chart rows are keyed by SAP object name: count each name
        var byName = sapRows.Values.Select(r => VisehubValues.Text(r["name"])).Where(n => n != null)
            .GroupBy(n => n!, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        // TrendByObject throws on a malformed progress payload, which fails the scan.
        var progress = TrendByObject(data.Main["progress"], sapRows);

        // Runs in ascending object id because `sapRows` is sorted.
        foreach (var (sid, row) in sapRows)
        {
            var sc = score.GetValueOrDefault(sid);
            var run = scorecardRun.GetValueOrDefault(sid);
            // The object's scorecard run id selects a group of runs; no id or no matching run
            // gives an empty list.
            var runGroup = run != null && runGroups.TryGetValue(run.Value, out var group) ? group : new List<JObject>();
            if (runGroup.Count > 1)
            {
                Warn($"{runGroup.Count} runs carry validation_history_id {run}; using the latest (created_at, id)");
            }
            // An empty group gives null, replaced by an empty JObject so every run field below is
            // null.
            var latestRun = LatestRun(runGroup) ?? new JObject();
            // section 2.5: "`has_data: false` ... no measurement or scorecard row"
            if (sc == null)
            {
                Note($"sap_object {sid}: no scorecard row; health fields are null (no measurement)");
            }
            if (run != null && runGroup.Count == 0)
            {
                Note($"sap_object {sid}: no run in validation_run carries validation {run}");
            }

            var cell = cellsById.GetValueOrDefault(sid) ?? new JObject();
            var name = VisehubValues.Text(row["name"]);
            JObject weekRow = null;
            // A name shared by several objects cannot be matched to one chart row, so week over
            // week stays null.
            if (name != null && byName.GetValueOrDefault(name) > 1)
            {
                Warn($"sap_object {sid}: name '{name}' is not unique; summary-bar-chart is keyed by name, week over week null");
            }
            else if (name != null && name.ToLowerInvariant() == "total")
            {
                Warn($"sap_object {sid}: named '{name}', which summary-bar-chart uses for the site total; week over week null");
            }
            else
            {
                // The JObject indexer gives null for a missing name; the note below only appears
                // for objects that have a scorecard row while the chart has rows.
                if (name != null && weekSite[name] is JObject wr)
                {
                    weekRow = wr;
                }
                else if (sc != null && weekSite.Count > 0)
                {
                    Note($"sap_object {sid}: '{name}' not in summary-bar-chart; week over week null");
                }
            }

            // Run health is looked up by the latest run's source; no source gives an all-null
            // result without reading the summary.
            var srcId = latestRun["source_id"].RefId();
            var runSummary = RunHealth(srcId != null ? data.ByParam["run_summary"].GetValueOrDefault(srcId.Value) : null,
                srcId, runs);
            var objectDims = Dims(sc?["dimensions"]);

            _sapObjects.Add(new VisehubSapObject
            {
                ObjectKey = VisehubValues.KSapObject(_site, sid),
                ParentObjectKey = kSite,
                Name = VisehubValues.CapName(NameCandidate(row["name"]), NameCandidate(row["object_name"]),
                    ModeReportsLabel(sid), $"(unnamed SAP object {sid.ToString(CultureInfo.InvariantCulture)})"),
                SapObjectId = sid,
                ObjectName = VisehubValues.Text(row["object_name"]),
                SubObjectName = VisehubValues.Text(row["sub_object_name"]),
                ReportsLabel = ModeReportsLabel(sid),
                Worksheet = PickWorksheet(sid, worksheets.GetValueOrDefault(sid)),
                FieldCount = rulesCount.GetValueOrDefault(sid),
                HealthScore = VisehubValues.Num(sc?["overall"]),
                LastCheck = VisehubValues.UtcZ(sc?["date"]),
                Records = VisehubValues.Num(sc?["records"]),
                ValidRecords = VisehubValues.Num(sc?["valid"]),
                InvalidRecords = VisehubValues.Num(sc?["invalid"]),
                ValidCellsPercent = VisehubValues.NumTruthy(VisehubValues.Num(cell["all_fields"]))
                    ? VisehubValues.Num(cell["percentage_valid_fields"]) : null,
                ValidCellsDate = VisehubValues.UtcZ(cell["date"]),
                ThisWeekStart = weekRow is { Count: > 0 } ? weekStart : null,
                ValidPercentThisWeek = VisehubValues.WeekValidPercent(weekRow?["current_week"]),
                ValidPercentLastWeek = VisehubValues.WeekValidPercent(weekRow?["prior_week"]),
                CompletenessScore = objectDims[0],
                ValidityScore = objectDims[1],
                ConformityScore = objectDims[2],
                ConsistencyScore = objectDims[3],
                UniquenessScore = objectDims[4],
                DimensionScoresChart = DimensionChart(sc),
                InvalidRowsTrendChart = VisehubValues.ChartJson(progress.GetValueOrDefault(sid)
                    ?? new List<(string, object)>()),
                FailingRules = FailingRules(sc?["dimensions"]),
                ValidationId = run,
                ReportUrl = ReportUrl(sid),
                ValidatedSourceId = latestRun["source_id"].RefId(),
                // validation_run detail, null when the object never ran
                ValidationRunId = latestRun["id"].RefId(),
                ValidationRunTaskId = VisehubValues.Text(latestRun["main_task_id"]),
                ValidationRunOutcome = VisehubValues.Text(latestRun["outcome"]),
                ValidationRunStartedAt = VisehubValues.UtcZ(latestRun["started_at"]),
                ValidationRunFinishedAt = VisehubValues.UtcZ(latestRun["finished_at"]),
                ValidationRunDurationMs = VisehubValues.Num(latestRun["duration_ms"]),
                RunsTotal = runSummary.RunsTotal,
                RunsSuccessPercent = runSummary.RunsSuccessPercent,
                RunsAvgDurationMs = runSummary.RunsAvgDurationMs,
                LastRunAt = runSummary.LastRunAt,
                LastRunOutcome = runSummary.LastRunOutcome,
                WebUrl = ReportUrl(sid),
            });
        }
    }

    /// <summary>The scope's most recent run; created_at orders runs (§9.7).</summary>
    private static JObject LatestRun(List<JObject> runs)
    {
        // Key tuples compare element by element: the first TsKey component, then the timestamp,
        // then IdKey. A strictly greater key replaces the best, so of equal keys the earlier one
        // stays; an empty list returns null.
        JObject best = null;
        (bool Ok, DateTimeOffset Ts, long Id) key = default;
        foreach (var r in runs)
        {
            var ts = VisehubValues.TsKey(r["created_at"]);
            var k = (ts.Item1, ts.Item2, r.IdKey());
            if (best == null || k.CompareTo(key) > 0) { best = r; key = k; }
        }
        return best;
    }

    private static string MostFrequent(Dictionary<string, int> counter)
    {
        // Highest count wins and ties go to the ordinally smallest key: {"B":2, "A":2, "C":1}
        // gives "A"; an empty counter gives null.
        return counter.Count == 0 ? null : counter.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).First().Key;
    }

    private string PickWorksheet(long sid, Dictionary<string, int> counter)
    {
        // No worksheet counts for the object gives null without a warning.
        if (counter == null || counter.Count == 0)
        {
            return null;
        }
        if (counter.Count > 1)
        {
            Warn($"sap_object {sid}: {counter.Count} worksheets [{string.Join(", ", counter.Keys.Order(StringComparer.Ordinal))}]; using the most frequent");
        }
        return MostFrequent(counter);
    }

    /// <summary>
    /// reports/progress/ is one series per SAP object over a shared x_axis of unix
    /// timestamps; the series are joined by sap_object.
    /// </summary>
    private Dictionary<long, List<(string Label, object Value)>> TrendByObject(JToken payload, SortedDictionary<long, JObject> sapObjects)
    {
        // A payload without both arrays fails the scan.
        if (!(payload is JObject o && o["x_axis"] is JArray xAxis && o["y_axis"] is JArray yAxis))
        {
            throw new VisehubScanException("reports/progress/: expected {x_axis: [...], y_axis: [...]}");
        }

        var domain = new List<(double Unix, string Label)>();
        foreach (var x in xAxis)
        {
            // Only numeric x values are accepted; a string throws even when it holds digits.
            if (x.Type is not JTokenType.Integer and not JTokenType.Float)
                throw new VisehubScanException($"reports/progress/: x_axis value {VisehubValues.Str(x)} is not a unix timestamp in seconds");
            var u = x.Value<double>();
            try
            {
                // Each value is read as seconds since the Unix epoch and labelled with its UTC
                // day; two timestamps on the same UTC day get the same label.
                var day = DateTimeOffset.UnixEpoch.AddSeconds(u).UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                domain.Add((u, day));
            }
            catch (ArgumentOutOfRangeException)
            {
                // A value outside the DateTimeOffset range raises ArgumentOutOfRangeException,
                // turned into a scan exception.
                throw new VisehubScanException($"reports/progress/: x_axis value {VisehubValues.Str(x)} is not a unix timestamp in seconds");
            }
        }

        // contract section 4: y_axis[] entries without a matching sap_object are skipped
        var bySap = new SortedDictionary<long, List<JObject>>();
        int skipped = 0;
        foreach (var series in yAxis)
        {
            var sid = series is JObject so ? so["sap_object"].RefId() : null;
            // Series with no object id or for hidden objects are counted and ignored.
            if (sid == null || !sapObjects.ContainsKey(sid.Value))
            {
                skipped++;
                continue;
            }
            // Points must line up one to one with x_axis; a length mismatch on a kept series fails
            // the scan.
            if (!(series["number_invalid_rows"] is JArray points) || points.Count != domain.Count)
            {
                throw new VisehubScanException($"reports/progress/: sap_object {sid}: number_invalid_rows is not parallel to x_axis");
            }
            if (!bySap.TryGetValue(sid.Value, out var list))
            {
                bySap[sid.Value] = list = new List<JObject>();
            }
            list.Add((JObject)series);
        }
        if (skipped > 0)
        {
            Note($"reports/progress/: {skipped} series of SAP objects not in manager/sap_object_list/ ignored");
        }

        var result = new Dictionary<long, List<(string Label, object Value)>>();
        foreach (var (sid, series) in bySap)
        {
            // Several series for one object cannot be merged, so the object gets no trend chart,
            // only a warning.
            if (series.Count > 1)
            {
                Warn($"reports/progress/: sap_object {sid} has {series.Count} series [" +
                     string.Join(", ", series.Select(s => VisehubValues.Str(s["report"]))) + "]; invalid_rows_trend_chart is null");
                continue;
            }

            var values = (JArray)series[0]["number_invalid_rows"];
            var byDate = new Dictionary<string, object>(StringComparer.Ordinal);
            // Points are sorted by timestamp, then by original position, so for two points on one
            // day the later timestamp is written last.
            foreach (var (a, b, v, _) in domain.Select((d, i) => (d.Unix, d.Label, values[i], i))
                         .OrderBy(t => t.Unix).ThenBy(t => t.Item4))
            {
                // The warning fires only when the day already holds a value, that is, when an
                // earlier point of that day was non-null.
                if (byDate.ContainsKey(b))
                {
                    Warn($"reports/progress/: sap_object {sid}: two points on {b}; keeping the later one");
                }
                var val = VisehubValues.Num(v);
                // A null point is dropped and does not erase an earlier value of the same day.
                if (val != null)
                {
                    byDate[b] = val;   // null dropped; the later value of a day wins
                }
            }
            // Labels use the yyyy-MM-dd format, so an ordinal sort also puts them in time order.
            result[sid] = byDate.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => (kv.Key, kv.Value)).ToList();
        }
        return result;
    }

    /// <summary>dimension_scores_chart, null without an overall score.</summary>
    private string DimensionChart(JObject sc)
    {
        // A null overall score means no chart, even when individual dimension scores exist.
        if (sc == null || VisehubValues.Num(sc["overall"]) == null)
        {
            return null;
        }
        var dims = sc["dimensions"] as JObject;
        var chart = new List<(string, object)>();
        // Chart entries follow Dimensions order with display labels; a dimension without a score
        // is left out with a warning instead of being charted as null.
        foreach (var key in Dimensions)
        {
            var dim = dims?[key] as JObject;
            var score = dim != null ? dim["score"].Num() : null;
            if (score == null)
            {
                Warn($"scorecard object {sc["object"].RefId()}: no {key} score; left out of dimension_scores_chart");
                continue;
            }
            chart.Add((DimensionLabels[key], score));
        }
        return VisehubValues.ChartJson(chart);
    }

    /// <summary>{sap_object: unscoped cleansing-progress row}, narrowed to this site.</summary>
    private Dictionary<long, JObject> CellsByObject(JToken payload, long? siteId)
    {
        var result = new Dictionary<long, JObject>();
        // A null payload, meaning no program, gives an empty map and null cell fields on every
        // object.
        if (payload == null)
        {
            return result;
        }
        foreach (var c in ListRows("reports/cleansing_progress/overview-with-scope/", payload))
        {
            // Only rows whose scope is none and that carry an object id are used.
            if (VisehubValues.IsNone(c["scope"]) && c["sap_object"].RefId() is { } i)
            {
                // a row naming another site must not overwrite this one's percentage
                if (siteId != null && c["site"].RefId() is { } s && s != siteId)
                {
                    continue;
                }
                // TryAdd keeps the first unscoped row for an object and warns about later ones.
                if (!result.TryAdd(i, c))
                {
                    Warn($"reports/cleansing_progress/overview-with-scope/: sap_object {i} has two unscoped rows; keeping the first");
                }
            }
        }
        return result;
    }

    /// <summary>The site's row of the summary-bar-chart aggregate, plus its week start.</summary>
    private (JObject Row, string WeekStart) WeekByName(JToken payload, string[] siteLabels)
    {
        if (payload == null)
        {
            return (new JObject(), null);
        }

        // The week start is read before the shape check; it is returned only together with a
        // matched row.
        var weekStart = payload is JObject w ? VisehubValues.Text(w["week_start"]) : null;
        // Labels and site data must be arrays of the same length, because an index into one is
        // used as an index into the other.
        if (!(payload is JObject o && o["labels"] is JArray labels && o["site_data"] is JArray data && labels.Count == data.Count))
        {
            throw new VisehubScanException("reports/dashboard/summary-bar-chart/: expected parallel `labels` and `site_data` lists");
        }
        // Labels are tried in order; the first with exactly one match wins, while a repeated label
        // ends the search with an empty row instead of trying the next label.
        foreach (var label in siteLabels)
        {
            // An empty or null label matches nothing, so a missing name falls through to the next
            // candidate.
            var hits = Enumerable.Range(0, labels.Count)
                .Where(i => !string.IsNullOrEmpty(label) && labels[i] is { Type: JTokenType.String } && (string)labels[i] == label).ToList();
            if (hits.Count == 1 && data[hits[0]] is JObject r)
            {
                return (r, weekStart);
            }
            if (hits.Count > 1)
            {
                Warn($"reports/dashboard/summary-bar-chart/: site label '{label}' appears {hits.Count} times; week over week is null");
                return (new JObject(), null);
            }
        }

        Warn($"reports/dashboard/summary-bar-chart/: no site label [{string.Join(", ", siteLabels)}] among {labels.ToString(Newtonsoft.Json.Formatting.None)}; week over week is null");
        // An empty JObject makes every object's week row lookup miss.
        return (new JObject(), null);
    }

    private RunHealthValues RunHealth(JToken payload, long? source, List<JObject> runs)
    {
        // No source id gives five nulls, and the summary payload is not read.
        if (source == null)
        {
            return new RunHealthValues(null, null, null, null, null);
        }
        var trail = VisehubScope.RequestId("reports/validation_run/summary/", ("source", source.Value));
        // A summary that is missing for a known source fails the scan.
        if (!(payload is JObject o))
        {
            throw new VisehubScanException($"{trail}: expected an object");
        }
        // The summary must be for the requested source; an answer for another source fails the
        // scan instead of being attributed to the wrong object.
        if (o["source_id"].RefId() != source)
        {
            throw new VisehubScanException($"{trail}: answered for source_id {VisehubValues.Str(o["source_id"])}");
        }
        var total = VisehubValues.Num(o["total_runs"]);
        // null before the first run
        var lastAt = VisehubValues.UtcZ(o["last_run_at"]);
        // Runs of this source whose start time, normalized by UtcZ, equals last_run_at; the
        // outcome comes from the highest-id one among them.
        var lastRun = lastAt != null
            ? runs.Where(x => x["source_id"].RefId() == source && VisehubValues.UtcZ(x["started_at"]) == lastAt).ToList()
            : new List<JObject>();
        if (lastAt != null && lastRun.Count == 0)
        {
            Warn($"{trail}: no run in validation_run/ started at last_run_at {lastAt}; last_run_outcome is null");
        }
        JObject latest = null;
        foreach (var l in lastRun)
        {
            if (latest == null || l.IdKey() > latest.IdKey())
            {
                latest = l;
            }
        }

        // Success rate and average duration are reported only when total_runs is a non-zero
        // number; with zero runs both are null.
        var hasRuns = VisehubValues.NumTruthy(total);
        return new RunHealthValues(
            total,
            hasRuns ? VisehubValues.Percent2(o["success_rate"]) : null,
            hasRuns ? VisehubValues.Num(o["avg_duration_ms"]) : null,
            lastAt,
            latest == null ? null : VisehubValues.Text(latest["outcome"]));
    }

    // --- the self-check (api-contract section T.2) ------------------------------------------

    internal List<string> Check()
    {
        var problems = new List<string>();
        // Parent key sets: objects must point at a site key and fields at an object key.
        var siteKeys = _sites.Select(s => s.ObjectKey).ToHashSet(StringComparer.Ordinal);
        var sapKeys = _sapObjects.Select(s => s.ObjectKey).ToHashSet(StringComparer.Ordinal);
        var allKeys = _sites.Select(s => s.ObjectKey).Concat(_sapObjects.Select(s => s.ObjectKey))
            .Concat(_fields.Select(f => f.ObjectKey));
        // Keys must be unique across all three entities together; the problem text names at most
        // five duplicates.
        var dupes = allKeys.GroupBy(k => k, StringComparer.Ordinal).Where(g => g.Count() > 1).Select(g => g.Key).Take(5).ToList();
        if (dupes.Count > 0)
        {
            problems.Add("duplicate object keys: " + string.Join(", ", dupes));
        }

        // Widths are the expected cell counts of each entity's row.
        CheckRows("site", _sites, 20, null);
        CheckRows("sap_object", _sapObjects, 42, siteKeys);
        CheckRows("field", _fields, 23, sapKeys);

        foreach (var r in _relations)
        {
            if (r.ToRow().Length != 3) { problems.Add("relation: row has the wrong width"); }
        }
        return problems;

        void CheckRows(string entity, IEnumerable<IRowable> rows, int width, ISet<string> parents)
        {
            foreach (var o in rows)
            {
                var t = o.ToRow();
                // A width mismatch adds one problem and stops checking that entity, since the
                // remaining rows are likely to fail the same way.
                if (t.Length != width) { problems.Add($"{entity}: row has {t.Length} cells, contract has {width}"); return; }
                // Cells 0, 1 and 2 of every row are key, parent key and name.
                var key = (string)t[0];
                var parent = t[1] as string;
                var name = t[2] as string;
                if (string.IsNullOrWhiteSpace(name)) { problems.Add($"{entity} {key}: empty name"); }
                else if (name.Length > VisehubValues.NameLimit) { problems.Add($"{entity} {key}: name over {VisehubValues.NameLimit}"); }
                if (key.Length > VisehubValues.KeyLimit || parent != null && parent.Length > VisehubValues.KeyLimit) { problems.Add($"{entity} {key}: key over {VisehubValues.KeyLimit}"); }
                // Sites, checked without a parent set, must have a null parent; the other entities
                // must have a parent found in the given set.
                if (parents == null && parent != null) { problems.Add($"{entity} {key}: root with a parent key"); }
                if (parents != null && (parent == null || !parents.Contains(parent))) { problems.Add($"{entity} {key}: parent {parent} not among the parent keys"); }
            }
        }
    }

    // --- IO ---------------------------------------------------------------------------------

    private IReadOnlyCollection<(string Entity, string FilePath)> Write()
    {
        // Creating a directory that already exists succeeds, so repeated scans reuse it.
        _ = Directory.CreateDirectory(_outPath);

        // Every item of the entity enum must have an entry here, because the loop below indexes
        // this map for each one.
        var rowsByEntity = new Dictionary<VisehubEntityKey, IEnumerable<IRowable>>
        {
            { VisehubEntityKey.Site, _sites },
            { VisehubEntityKey.SapObject, _sapObjects },
            { VisehubEntityKey.Field, _fields },
            { VisehubEntityKey.Relation, _relations },
        };

        var result = new List<(string, string)>();
        // Files are written in ascending enum value order, one per entity, named after the entity.
        foreach (var k in Enumerable.OrderBy(SmartEnum<VisehubEntityKey, int>.Items, e => e.Value))
        {
            var rows = rowsByEntity[k].Select(r => r.ToRow()).ToList();
            var path = Path.Combine(_outPath, k.Name + ".json");
            var text = new StringBuilder("[\n");
            // One compact JSON row per line inside a JSON array; an empty list becomes "[\n]\n".
            text.AppendJoin(",\n", rows.Select(r => Newtonsoft.Json.JsonConvert.SerializeObject(r, Newtonsoft.Json.Formatting.None)));
            text.Append(rows.Count > 0 ? "\n]\n" : "]\n");
            // UTF-8 without a byte order mark; an existing file is overwritten.
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
            result.Add((k.Name, path));
            _logger.LogInformation("Visehub DMW: {File} {Count} rows", k.Name, rows.Count);
        }
        return result;
    }

    // --- helpers ----------------------------------------------------------------------------

    /// <summary>JSON null becomes null; an empty string stays a value (section 1.1).</summary>
    private static string NameCandidate(JToken t)
    {
        // A JSON null gives null so CapName can move to the next candidate, while "" stays a
        // value.
        return VisehubValues.IsNone(t) ? null : VisehubValues.Str(t);
    }

    private static bool IsTruthyValue(JToken t)
    {
        // Truthiness for JSON values: "", 0, 0.0, false, null and empty arrays or objects are
        // false; any other value, such as "x", 3 or a non-empty array, is true.
        return t switch
        {
            null => false,
            { Type: JTokenType.String } => (string)t != "",
            { Type: JTokenType.Integer } => t.Value<long>() != 0,
            { Type: JTokenType.Float } => t.Value<double>() != 0,
            { Type: JTokenType.Boolean } => t.Value<bool>(),
            { Type: JTokenType.Null } or { Type: JTokenType.Undefined } => false,
            JArray a => a.Count > 0,
            JObject o => o.Count > 0,
            _ => true,
        };
    }

    private static string PyTypeName(JToken t)
    {
        // Names the token kind with the labels "NoneType", "dict", "list", "str", "int", "float"
        // and "bool", and the JTokenType name for any other kind.
        return t switch
        {
            null or { Type: JTokenType.Null } => "NoneType",
            JObject => "dict",
            JArray => "list",
            { Type: JTokenType.String } => "str",
            { Type: JTokenType.Integer } => "int",
            { Type: JTokenType.Float } => "float",
            { Type: JTokenType.Boolean } => "bool",
            _ => t.Type.ToString(),
        };
    }

    private static string Clip(JToken t)
    {
        // Keeps log and skip messages short: compact JSON cut to its first 120 characters.
        var s = t.ToString(Newtonsoft.Json.Formatting.None);
        return s.Length > 120 ? s[..120] : s;
    }

    private void Warn(string message)
    {
        // Every warning is logged and collected, so it reaches both the logger and the completion
        // message.
        Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, "Visehub DMW: {Message}", message);
        Warnings.Add(message);
    }

    private void Skip(string message)
    {
        // Skips are logged at warning level but kept in their own list.
        Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, "Visehub DMW SKIP {Message}", message);
        Skipped.Add(message);
    }

    private void Note(string message)
    {
        // Notes are logged at information level.
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger, "Visehub DMW NOTE {Message}", message);
        Notes.Add(message);
    }

    private async Task IngestionLog(SeverityEnum severity, string message)
    {
        // The severity is passed on, while the entry itself is built with IngestionLog.Info and
        // the LogTag tag.
        try
        {
            await _ingestionLogger.Log(severity, Torlatro.Ingestion.Shared.Logging.IngestionLog.Info(message, LogTag));
        }
        catch (Exception ex)
        {
            // A failure is logged and not rethrown, so logging cannot fail a completed scan.
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, "Visehub DMW: could not write to the ingestion log ({Error}); the scan continues", ex.Message);
        }
    }

    /// <summary>The payloads fetched by Load, keyed by endpoint name and by parameter id.</summary>
    internal sealed class LoadedData
    {
        /// <summary>
        /// Fixed-endpoint payloads by endpoint name; an unavailable endpoint is stored as null.
        /// </summary>
        public Dictionary<string, JToken> Main { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Parametrized payloads: endpoint key to (program or source id to payload); Load adds a
        /// map for every key, including empty ones.
        /// </summary>
        public Dictionary<string, Dictionary<long, JToken>> ByParam { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Counts and durations are typed object because they hold whatever VisehubValues.Num returns;
    /// all five are null when the object has no source.
    /// </summary>
    private sealed record RunHealthValues(object RunsTotal, double? RunsSuccessPercent,
        object RunsAvgDurationMs, string LastRunAt, string LastRunOutcome);
}
