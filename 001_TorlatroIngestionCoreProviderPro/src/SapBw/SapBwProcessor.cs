using System.Globalization;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Torlatro.Ingestion.Core.Provider.Providers.SapBw.Entity;
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw;

/// <summary>
/// Scanner for SAP BW (classic 7.x and BW/4HANA).
///
/// It reads the ABAP data dictionary tables exposed through RFC_READ_TABLE rather than the
/// BW application server. Read-only.
/// Pipeline: object directories → fields → data-flow objects (DataSources, transformations, DTPs)
/// → queries and their reusable components → derived endpoint types → process chains → lineage.
///
/// The host expects data-flow edges source → transformation → target → report, never transitive
/// shortcuts — hence the hop-by-hop star schema rather than direct ADSO ↔ InfoObject pairs.
/// </summary>
public sealed class SapBwProcessor
{
    /// <summary>
    /// Marks the end of a technical id and the start of the entity type tag, as in
    /// "ZREGION|#|adso". TechnicalIdOf, FieldRow, IsProviderKey and the "|#|tran" strip in field
    /// lineage all cut on this exact text, so changing it changes every object key.
    /// </summary>
    private const string Suf = "|#|";
    /// <summary>
    /// Joins the parts of a compound id, such as provider and field ("ZSALES|\|0CUSTOMER|#|fld") or
    /// source system and DataSource. DataSourceKey's suffix match relies on this separator
    /// appearing just before the bare DataSource name.
    /// </summary>
    private const string Sep = "|\\|";

    private readonly ILogger<SapBwProcessor> _logger;
    private readonly IRfcTableReader _reader;
    private readonly SapBwConnectionOptions _connectionOptions;
    private readonly SapBwSettings _settings;
    private readonly string _outPath;

    public SapBwProcessor(
        ILogger<SapBwProcessor> logger,
        IRfcTableReader reader,
        SapBwConnectionOptions connectionOptions,
        SapBwSettings settings,
        string outPath)
    {
        _logger = logger;
        _reader = reader;
        _connectionOptions = connectionOptions;
        _settings = settings;
        _outPath = outPath;
    }

    private bool _isBw4;
    private readonly Dictionary<string, Dictionary<string, string>>
        _textCache = new(StringComparer.Ordinal);
    private readonly HashSet<string> _allObjectKeys = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _unmappedTlogos = new(StringComparer.Ordinal);

    private readonly List<(string Key, string SourceType, string SourceName, string TargetType, string TargetName)>
        _transformations = new();
    private readonly List<(string Key, string SourceType, string SourceName, string TargetType, string TargetName)>
        _dtps = new();
    private readonly List<(string QueryKey, string ProviderKey)> _queries = new();

    /// <summary>
    /// (COMPID, COMPUID, query key) for every query that carries an element uid. The query walk
    /// binds every attribute and filter it finds to the third element, the query's own object key.
    /// </summary>
    private readonly List<(string CompId, string CompUid, string QueryKey)> _queryUids = new();

    /// <summary>(LOGSYS, DataSource key) for every DataSource that names its source system.</summary>
    private readonly List<(string LogSys, string DataSourceKey)> _dataSourceOrigins = new();

    /// <summary>COMPUID → the RSZCOMPDIR row. One row per element, keyed by its element uid —
    /// which is exactly the join key the per-query walk uses.</summary>
    private readonly Dictionary<string, IReadOnlyDictionary<string, string>> _rszCompDir = new(StringComparer.Ordinal);

    /// <summary>Reusable-component RSZ element uid → its full object key, for the component→query edge (UC1).</summary>
    private readonly Dictionary<string, string> _reusableComponentKeys = new(StringComparer.Ordinal);
    private readonly List<(string ComponentKey, string QueryKey)> _componentQueryEdges = new();

    private readonly List<(string ChainKey, string DtpKey)> _chainDtpSteps = new();
    private readonly List<(string ChainKey, string ChildChainKey)> _chainChainSteps = new();

    private readonly SortedSet<string> _processChainIds = new(StringComparer.Ordinal);

    private RszModel? _rsz;
    private List<XrefRow>? _objectXref;
    private Dictionary<string, QueryUsage>? _queryUsage;

    /// <summary>The OBJVERS = 'A' option, unless the settings ask for every object version.</summary>
    private IReadOnlyList<string> ActiveVersionOption =>
        _settings.ObjversFilterActiveOnly ? new[] { "OBJVERS = 'A'" } : Array.Empty<string>();

    /// <summary>
    /// Scans every object type and writes one JSON file per entity; returns (entity name, file path)
    /// pairs. Entities are written before lineage.
    /// </summary>
    public IReadOnlyCollection<(string Key, string Path)> Process()
    {
        // This must run before any scan, because the ADSO, composite and field scans choose their
        // tables by _isBw4.
        _isBw4 = DetectBw4();
        _logger.LogInformation("SAP BW variant detected: {Variant}", _isBw4 ? "BW/4HANA" : "classic BW");

        var infoAreas = ScanInfoArea();
        var cubes = ScanInfoCube();
        var adsos = ScanAdso();
        var composites = ScanComposite();
        var infoObjects = ScanInfoObject();
        var fields = ScanField();

        var dataSources = ScanDataSource();
        var transformations = ScanTransformation();
        var dtps = ScanDtp();
        var queries = ScanQuery();

        // Reusable components are told apart from the named queries by their element uid,
        // so the named queries must be scanned first.
        var reusables = ScanReusableComponents();
        var calculatedKeyFigures = reusables.CalculatedKeyFigures;
        var restrictedKeyFigures = reusables.RestrictedKeyFigures;
        var queryVariables = reusables.Variables;
        var (queryFields, queryFilters) = ScanQueryAttributes();

        // The data-flow endpoint types: their directory tables plus every name the
        // transformations, DTPs and cross-references point at.
        var derived = ScanDerivedTypes();
        var sourceSystems = derived.SourceSystems;
        var infoSources = derived.InfoSources;
        var openHubs = derived.OpenHubs;
        var openOdsViews = derived.OpenOdsViews;

        var processChains = ScanProcessChains();

        // This must run after every scan, because the alias check in ExtractDependencies only sees
        // keys already in _allObjectKeys.
        var relations = _settings.ScanLineage ? ExtractDependencies() : new List<SapBwRelation>();

        if (_settings.ScanLineage)
        {
            var (derivedFields, fieldLineage) = BuildTransformationFieldLineage();
            var known = new HashSet<string>(fields.Select(f => f.UniqueId), StringComparer.Ordinal);
            // Fields that field lineage synthesised are added only if no scan emitted the same
            // key, so a scanned field always wins.
            foreach (var field in derivedFields)
                if (known.Add(field.UniqueId))
                    fields.Add(field);
            relations.AddRange(fieldLineage);
        }

        return new List<(string, string)>
        {
            SaveEntity(infoAreas.Select(x => x.ToRow()).ToList(), SapBwEntityKey.InfoArea),
            SaveEntity(cubes.Select(x => x.ToRow()).ToList(), SapBwEntityKey.InfoCube),
            SaveEntity(adsos.Select(x => x.ToRow()).ToList(), SapBwEntityKey.Adso),
            SaveEntity(composites.Select(x => x.ToRow()).ToList(), SapBwEntityKey.Composite),
            SaveEntity(infoObjects.Select(x => x.ToRow()).ToList(), SapBwEntityKey.InfoObject),
            SaveEntity(fields.Select(x => x.ToRow()).ToList(), SapBwEntityKey.Field),
            SaveEntity(dataSources.Select(x => x.ToRow()).ToList(), SapBwEntityKey.DataSource),
            SaveEntity(transformations.Select(x => x.ToRow()).ToList(), SapBwEntityKey.Transformation,
                       disambiguateNames: true),
            SaveEntity(dtps.Select(x => x.ToRow()).ToList(), SapBwEntityKey.Dtp, disambiguateNames: true),
            SaveEntity(queries.Select(x => x.ToRow()).ToList(), SapBwEntityKey.Query, disambiguateNames: true),
            SaveEntity(queryFields.Select(x => x.ToRow()).ToList(), SapBwEntityKey.QueryField),
            SaveEntity(queryFilters.Select(x => x.ToRow()).ToList(), SapBwEntityKey.QueryFilter),
            SaveEntity(sourceSystems.Select(x => x.ToRow()).ToList(), SapBwEntityKey.SourceSystem),
            SaveEntity(infoSources.Select(x => x.ToRow()).ToList(), SapBwEntityKey.InfoSource),
            SaveEntity(openHubs.Select(x => x.ToRow()).ToList(), SapBwEntityKey.OpenHub),
            SaveEntity(openOdsViews.Select(x => x.ToRow()).ToList(), SapBwEntityKey.OpenOdsView),
            SaveEntity(calculatedKeyFigures.Select(x => x.ToRow()).ToList(), SapBwEntityKey.CalcKeyFigure,
                       disambiguateNames: true),
            SaveEntity(restrictedKeyFigures.Select(x => x.ToRow()).ToList(), SapBwEntityKey.RestrictedKeyFigure,
                       disambiguateNames: true),
            SaveEntity(queryVariables.Select(x => x.ToRow()).ToList(), SapBwEntityKey.QueryVariable,
                       disambiguateNames: true),
            SaveEntity(processChains.Select(x => x.ToRow()).ToList(), SapBwEntityKey.ProcessChain),
            SaveEntity(relations.Select(x => x.ToRow()).ToList(), SapBwEntityKey.Dependencies),
        };
    }

    /// <summary>RSOADSO only exists on BW/4HANA; its absence = classic BW.</summary>
    private bool DetectBw4()
    {
        try
        {
            // Any failure here, including a network or authorization error, is read as classic BW.
            _reader.ReadTable("RSOADSO", new[] { "ADSONM" }, rowCount: 1);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Cached per (table,key,textField). Prefers $LANGU, then E, then D, then anything non-empty —
    /// since the LANGU option is exactly what was disabled to avoid hangs, silently
    /// taking the first row can return a Czech name on an English system.
    /// Values are kept exactly as read, including leading and trailing whitespace.
    /// </summary>
    private Dictionary<string, string> LoadTexts(string textTable, string keyField, string textField = "TXTLG")
    {
        var cacheKey = $"{textTable}|{keyField}|{textField}";
        if (_textCache.TryGetValue(cacheKey, out var hit))
            return hit;

        // Only the first letter of the configured language is used and upper-cased, so "en" and
        // "EN" both become "E". An empty setting also means English. This works for single-letter
        // SAP language keys such as E and D.
        var pref = (string.IsNullOrEmpty(_connectionOptions.Lang) ? "E" : _connectionOptions.Lang[..1])
            .ToUpperInvariant();

        // Every non-blank language row, per key. A key can carry more than one.
        var byKey = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        string[] wanted = { keyField, textField, "LANGU" };

        void Collect(IReadOnlyList<string>? options)
        {
            foreach (var row in _reader.ReadTable(textTable, wanted, options: options))
            {
                var text = row.GetValueOrDefault(textField) ?? "";   // no trimming
                // A row whose text is only blanks is skipped instead of stored. This lets PickLang
                // fall through to another language rather than return blanks.
                if (text.Trim().Length == 0) continue;               // untranslated rows carry no text
                var key = row[keyField];
                if (!byKey.TryGetValue(key, out var langs))
                {
                    langs = new Dictionary<string, string>(StringComparer.Ordinal);
                    byKey[key] = langs;
                }
                // If the same key and language appear twice, for example under two OBJVERS on the
                // unfiltered re-read, the row read last wins.
                langs[row.GetValueOrDefault("LANGU") ?? ""] = text;
            }
        }

        try
        {
            Collect(ActiveVersionOption);
        }
        catch (Exception ex)
        {
            // A partial first read is discarded before the retry, so the two passes never mix.
            byKey.Clear();
            try
            {
                // Some text tables expose no OBJVERS at all.
                // Re-read without the filter rather than silently losing every name.
                Collect(Array.Empty<string>());
                _logger.LogInformation("Text table {Table} does not accept the OBJVERS = 'A' filter ({Message}); "
                                       + "re-read unfiltered, {Keys} key(s) with text.", textTable, ex.Message, byKey.Count);
            }
            catch (Exception ex2)
            {
                // When both reads fail, an empty map is still cached. Every later caller of this
                // text table gets no names without retrying.
                _logger.LogWarning("Text table {Table} unavailable: {Message}", textTable, ex2.Message);
            }
        }

        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, langs) in byKey)
            result[key] = PickLang(langs, pref);

        _textCache[cacheKey] = result;
        return result;
    }

    // ---- name disambiguation --------------------------------------------------------------

    /// <summary>The host column is VARCHAR(200); the row is dropped if Name is longer. Never exceed it.</summary>
    private const int MaxNameLength = 200;

    /// <summary>How a dataflow name reads: "RSDS ZDS_REGION -> ADSO ZREGION".</summary>
    private const string DataflowArrow = " -> ";

    /// <summary>Field 0 of a row — the object key.</summary>
    private const int ObjectKeyPosition = 0;

    /// <summary>Field 2 — the display name, which the host's asset grid reads.</summary>
    private const int NamePosition = 2;

    /// <summary>
    /// A null name passes through unchanged. Only names longer than 200 characters are cut, from
    /// the end.
    /// </summary>
    private static string TruncateName(string name) =>
        name is null || name.Length <= MaxNameLength ? name! : name[..MaxNameLength];

    /// <summary>The readable text if there is one, else the synthesised name, else the technical id.</summary>
    private static string DisplayName(string? readable, string? synthesised, string technicalId)
    {
        if (!string.IsNullOrWhiteSpace(readable)) return TruncateName(readable.Trim());
        if (!string.IsNullOrWhiteSpace(synthesised)) return TruncateName(synthesised.Trim());
        return TruncateName(technicalId);
    }

    /// <summary>
    /// Dataflow objects without a text of their own fall back to "SOURCE -> TARGET", and many of
    /// them fan out of one provider, so they share a display name the import rejects.
    /// Every name that occurs more than once is qualified with the technical id.
    /// </summary>
    private void DisambiguateDisplayNames(List<object[]> rows, SapBwEntityKey entityKey)
    {
        var byName = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            if (row is null || row.Length <= NamePosition) continue;
            if (row[NamePosition] is not string name) continue;
            if (!byName.TryGetValue(name, out var positions))
            {
                positions = new List<int>();
                byName[name] = positions;
            }
            positions.Add(i);
        }

        var qualified = 0;
        var groups = 0;
        foreach (var (name, positions) in byName)
        {
            // Names that occur only once stay unqualified, so a name changes only once a second
            // object takes the same text.
            if (positions.Count < 2) continue;
            groups++;
            foreach (var position in positions)
            {
                var technicalId = TechnicalIdOf(rows[position][ObjectKeyPosition] as string);
                // A row whose key yields no technical id keeps its duplicate name. Such a group
                // can still contain a clash after this pass.
                if (technicalId.Length == 0) continue;
                rows[position][NamePosition] = QualifyName(name, technicalId);
                qualified++;
            }
        }

        if (groups > 0)
            _logger.LogInformation("{Entity}: qualified {Qualified} display names in {Groups} ambiguous "
                                   + "groups with the technical id; unique names left unchanged", entityKey.Name, qualified, groups);
    }

    /// <summary>The technical id is the part of the object key before its "|#|" type suffix.</summary>
    private static string TechnicalIdOf(string? objectKey)
    {
        if (string.IsNullOrEmpty(objectKey)) return "";
        var cut = objectKey.IndexOf(Suf, StringComparison.Ordinal);
        return cut >= 0 ? objectKey[..cut] : objectKey;
    }

    /// <summary>"name [TECHID]", kept within the host's 200-char limit. Truncation trims the
    /// NAME — never the technical id, which is appended last so it always survives.</summary>
    private static string QualifyName(string name, string technicalId)
    {
        var suffix = " [" + technicalId + "]";
        // If the technical id alone fills the 200-character limit, the name is dropped entirely.
        // The bare id is returned, truncated, instead of a bracketed suffix.
        if (suffix.Length >= MaxNameLength)
            return TruncateName(technicalId);
        // Worked example: the technical id "ZTRAN01" gives the suffix " [ZTRAN01]" of 10
        // characters. That leaves 190 characters for the name, so the result never exceeds 200.
        var headRoom = MaxNameLength - suffix.Length;
        var head = name.Length > headRoom ? name[..headRoom] : name;
        return head + suffix;
    }

    /// <summary>Names one dataflow from its two ends, e.g. "DEST ZOHD_DELTA -> RSDS 0RT_PA_1000".
    /// Returns "" when either end is unknown so {@see DisplayName} falls through to the technical id.</summary>
    private static string DataflowLabel(string? sourceType, string? sourceName, string? targetType, string? targetName)
    {
        var source = CollapseWhitespace((sourceType ?? "") + " " + (sourceName ?? ""));
        var target = CollapseWhitespace((targetType ?? "") + " " + (targetName ?? ""));
        // If either end is missing, the label is empty, so DisplayName falls back to the technical
        // id rather than showing half an arrow such as "RSDS X -> ".
        return source.Length == 0 || target.Length == 0 ? "" : source + DataflowArrow + target;
    }

    /// <summary>
    /// Splitting on the default separators drops empty entries. This folds the blank padding of
    /// fixed-width RFC fields and removes a blank type or name, so " ZX" becomes "ZX".
    /// </summary>
    private static string CollapseWhitespace(string s) =>
        string.Join(' ', s.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));

    private static string PickLang(Dictionary<string, string> langs, string pref)
    {
        // The configured language comes first, then English, then German, then any non-empty text.
        // If pref is itself "E" or "D", checking it twice is harmless.
        foreach (var lang in new[] { pref, "E", "D" })
            if (langs.TryGetValue(lang, out var v) && !string.IsNullOrEmpty(v)) return v;
        foreach (var v in langs.Values)
            if (!string.IsNullOrEmpty(v)) return v;
        return "";
    }

    // ---- BW/4HANA native objects --------------------------------------------------------

    private List<SapBwInfoArea> ScanInfoArea()
    {
        // RSDAREA is the InfoArea directory; INFOAREA_P names the parent InfoArea.
        var texts = LoadTexts("RSDAREAT", "INFOAREA", "TXTLG");
        var list = new List<SapBwInfoArea>();
        foreach (var row in _reader.ReadTable("RSDAREA", new[] { "INFOAREA", "INFOAREA_P", "OBJVERS" },
                                              options: ActiveVersionOption))
        {
            var id = row["INFOAREA"];
            var parent = row.TryGetValue("INFOAREA_P", out var p) ? p : "";
            var key = $"{id}{Suf}ia";
            list.Add(new SapBwInfoArea
            {
                UniqueId = key,
                ParentKey = string.IsNullOrEmpty(parent) ? null : $"{parent}{Suf}ia",
                Name = id,
                Description = texts.GetValueOrDefault(id, ""),
                WebUrl = null,
            });
            _allObjectKeys.Add(key);
        }
        return list;
    }

    private List<SapBwInfoCube> ScanInfoCube()
    {
        var texts = LoadTexts("RSDCUBET", "INFOCUBE", "TXTLG");
        var list = new List<SapBwInfoCube>();
        foreach (var row in _reader.ReadTable("RSDCUBE", new[] { "INFOCUBE", "CUBETYPE", "INFOAREA", "OBJVERS" },
                                              options: ActiveVersionOption))
        {
            var id = row["INFOCUBE"];
            var key = $"{id}{Suf}cube";
            row.TryGetValue("INFOAREA", out var area);
            list.Add(new SapBwInfoCube
            {
                UniqueId = key,
                ParentKey = string.IsNullOrEmpty(area) ? null : $"{area}{Suf}ia",
                Name = id,
                Description = texts.GetValueOrDefault(id, ""),
                CubeType = row.GetValueOrDefault("CUBETYPE"),
                ObjectVersion = row.GetValueOrDefault("OBJVERS"),
                WebUrl = null,
            });
            _allObjectKeys.Add(key);
        }
        return list;
    }

    private List<SapBwAdso> ScanAdso()
    {
        string dirTable, textTable, nameField, variant;
        if (_isBw4) { dirTable = "RSOADSO"; textTable = "RSOADSOT"; nameField = "ADSONM"; variant = "ADSO"; }
        else { dirTable = "RSDODSO"; textTable = "RSDODSOT"; nameField = "ODSOBJECT"; variant = "DSO"; }

        // On BW/4 RSOADSOT is a flat text view whose per-language rows hang the RFC driver,
        // so its text read is skipped.
        var texts = _isBw4 ? new Dictionary<string, string>(StringComparer.Ordinal)
                           : LoadTexts(textTable, nameField, "TXTLG");

        var list = new List<SapBwAdso>();
        foreach (var row in _reader.ReadTable(dirTable, new[] { nameField, "INFOAREA", "OBJVERS" },
                                              options: ActiveVersionOption))
        {
            var id = row[nameField];
            var key = $"{id}{Suf}adso";
            row.TryGetValue("INFOAREA", out var area);
            list.Add(new SapBwAdso
            {
                UniqueId = key,
                ParentKey = string.IsNullOrEmpty(area) ? null : $"{area}{Suf}ia",
                Name = id,
                Description = texts.GetValueOrDefault(id, ""),
                // RSOADSO.GENTP is a generation-template id, NOT a model type —
                // which is why it is not selected at all.
                ModelType = null,
                Variant = variant,
                ObjectVersion = row.GetValueOrDefault("OBJVERS"),
                WebUrl = null,
            });
            _allObjectKeys.Add(key);
        }
        return list;
    }

    private List<SapBwComposite> ScanComposite()
    {
        var list = new List<SapBwComposite>();
        if (!_isBw4) return list;  // RSOHCPR does not exist in classic BW
        foreach (var row in _reader.ReadTable("RSOHCPR", new[] { "HCPRNM", "INFOAREA", "OBJVERS" },
                                              options: ActiveVersionOption))
        {
            var id = row["HCPRNM"];
            var key = $"{id}{Suf}hcpr";
            row.TryGetValue("INFOAREA", out var area);
            list.Add(new SapBwComposite
            {
                UniqueId = key,
                ParentKey = string.IsNullOrEmpty(area) ? null : $"{area}{Suf}ia",
                Name = id,
                Description = "",
                CombinationType = null,   // attribute name unverified
                ObjectVersion = row.GetValueOrDefault("OBJVERS"),
                WebUrl = null,
            });
            _allObjectKeys.Add(key);
        }
        return list;
    }

    private List<SapBwInfoObject> ScanInfoObject()
    {
        // RSDIOBJT (TXTLG — no TXTMD on a NW 7.50 SP02 system). Characteristic detail lives in
        // RSDCHABAS. Keys and units have no reliable external table and are deliberately omitted
        // (see SapBwInfoObject).
        var texts = LoadTexts("RSDIOBJT", "IOBJNM", "TXTLG");

        var charDetail = new Dictionary<string, (string? DataType, int? Length)>(StringComparer.Ordinal);
        try
        {
            foreach (var row in _reader.ReadTable("RSDCHABAS", new[] { "CHABASNM", "DATATP", "OUTPUTLEN" },
                                                  options: ActiveVersionOption))
            {
                charDetail[row["CHABASNM"]] = (row.GetValueOrDefault("DATATP"), ToInt(row.GetValueOrDefault("OUTPUTLEN")));
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("RSDCHABAS unavailable: {Message}", ex.Message);
        }

        // A key figure carries its datatype on its own RSDKYF row — NOT on RSDIOBJ, whose
        // IOBJTP ("01", a group code) is never the elementary type. Using IOBJTP surfaced a key
        // figure as "01".
        var keyFigureType = new Dictionary<string, string?>(StringComparer.Ordinal);
        try
        {
            foreach (var row in _reader.ReadTable("RSDKYF", new[] { "KYFNM", "DATATP" }, options: ActiveVersionOption))
                keyFigureType[row["KYFNM"]] = row.GetValueOrDefault("DATATP");
        }
        catch (Exception ex)
        {
            _logger.LogWarning("RSDKYF unavailable: {Message}", ex.Message);
        }

        var list = new List<SapBwInfoObject>();
        foreach (var row in _reader.ReadTable("RSDIOBJ", new[] { "IOBJNM", "IOBJTP", "OBJVERS" },
                                              options: ActiveVersionOption))
        {
            var id = row["IOBJNM"];
            var key = $"{id}{Suf}iobj";
            string? dataType = null;
            int? length = null;
            if (charDetail.TryGetValue(id, out var cd)) { dataType = cd.DataType; length = cd.Length; }
            else if (keyFigureType.TryGetValue(id, out var kt)) { dataType = kt; }
            list.Add(new SapBwInfoObject
            {
                UniqueId = key,
                ParentKey = null,
                Name = id,
                Description = texts.GetValueOrDefault(id, ""),
                IobjType = row.GetValueOrDefault("IOBJTP"),
                DataType = dataType,
                DataLength = length,
                ObjectVersion = row.GetValueOrDefault("OBJVERS"),
                WebUrl = null,
            });
            _allObjectKeys.Add(key);
        }
        return list;
    }

    /// <summary>
    /// Fields are keyed under their provider only. An InfoObject → Field edge is deliberately NOT
    /// emitted: a field row carries no related object type, so the edge would have to be guessed.
    /// </summary>
    private List<SapBwField> ScanField()
    {
        var iobjTexts = LoadTexts("RSDIOBJT", "IOBJNM", "TXTLG");
        var list = new List<SapBwField>();

        // InfoCube InfoObjects first, then the DataStore fields.
        foreach (var row in _reader.ReadTable("RSDCUBEIOBJ", new[] { "INFOCUBE", "IOBJNM", "OBJVERS" },
                                              options: ActiveVersionOption))
        {
            // The field name and the InfoObject are the same value for cubes. Only BW/4 ADSOs have
            // a field name that differs from its InfoObject.
            list.Add(FieldRow(row["INFOCUBE"] + $"{Suf}cube", row["IOBJNM"], row["IOBJNM"], iobjTexts));
        }

        if (_isBw4)
        {
            // BW/4: RSOADSOFIELDMAP must not inherit the OBJVERS filter or many real ADSOs scan
            // as empty, so it is deliberately not filtered.
            foreach (var row in _reader.ReadTable("RSOADSOFIELDMAP", new[] { "ADSONM", "FIELDNM", "IOBJNM" }))
            {
                // A field with no InfoObject gets an empty description rather than a lookup with
                // an empty key.
                list.Add(FieldRow(row["ADSONM"] + $"{Suf}adso", row["FIELDNM"],
                                  row.GetValueOrDefault("IOBJNM") ?? "", iobjTexts));
            }
        }
        else
        {
            // Classic BW: RSDODSOIOBJ — no label columns on the join, so fieldnm = iobjnm.
            foreach (var row in _reader.ReadTable("RSDODSOIOBJ", new[] { "ODSOBJECT", "IOBJNM", "OBJVERS" },
                                                  options: ActiveVersionOption))
            {
                list.Add(FieldRow(row["ODSOBJECT"] + $"{Suf}adso", row["IOBJNM"], row["IOBJNM"], iobjTexts));
            }
        }

        return list;
    }

    /// <summary>PROVIDER|\|FIELD|#|fld</summary>
    private SapBwField FieldRow(string providerKey, string fieldName, string iobjnm,
                                Dictionary<string, string> iobjTexts)
    {
        // Strip the parent key's type suffix to get the provider name.
        var providerName = providerKey.Contains(Suf) ? providerKey[..providerKey.LastIndexOf(Suf, StringComparison.Ordinal)] : providerKey;
        var key = $"{providerName}{Sep}{fieldName}{Suf}fld";
        _allObjectKeys.Add(key);
        return new SapBwField
        {
            UniqueId = key,
            ParentKey = providerKey,
            Name = fieldName,
            Description = string.IsNullOrEmpty(iobjnm) ? "" : iobjTexts.GetValueOrDefault(iobjnm, ""),
            OrdinalPosition = null,
            FieldRole = null,
            IsKey = null,
            WebUrl = null,
        };
    }

    private static bool IsProviderKey(string? key) =>
        key is not null
        && (key.EndsWith("|#|cube", StringComparison.Ordinal)
            || key.EndsWith("|#|adso", StringComparison.Ordinal)
            || key.EndsWith("|#|hcpr", StringComparison.Ordinal));

    // ---- Field-level lineage ------------------------------------------------------------

    /// <summary>
    /// Field→field lineage from RSTRANFIELD: every source field of a rule is wired to every one of
    /// its target fields through the rule id, across the provider → provider transformation hops.
    /// Derived fields that no provider scan emitted (a BW/4 ADSO target has no RSOADSOFIELDMAP row)
    /// are synthesised under the provider object that owns them.
    /// </summary>
    private (List<SapBwField> DerivedFields, List<SapBwRelation> Edges) BuildTransformationFieldLineage()
    {
        string FieldKey(string providerName, string field) => $"{providerName}{Sep}{field}{Suf}fld";

        var extraFields = new Dictionary<string, SapBwField>(StringComparer.Ordinal);
        var edges = new List<SapBwRelation>();
        var seen = new HashSet<(string, string)>();
        var iobjTexts = LoadTexts("RSDIOBJT", "IOBJNM", "TXTLG");

        void EnsureField(string providerKey, string providerName, string field)
        {
            var key = FieldKey(providerName, field);
            // Fields that a provider scan already emitted are not synthesised again. Registering
            // the key in every case keeps the field→field edges past the later alias check.
            if (!extraFields.ContainsKey(key) && !_allObjectKeys.Contains(key))
            {
                extraFields[key] = new SapBwField
                {
                    UniqueId = key,
                    ParentKey = providerKey,
                    Name = field,
                    Description = iobjTexts.GetValueOrDefault(field, ""),
                    OrdinalPosition = null,
                    FieldRole = null,
                    IsKey = null,
                    WebUrl = null,
                };
            }
            _allObjectKeys.Add(key);
        }

        // Group fields by their transformation + rule, split by source / target side.
        var byTran = new Dictionary<string, Dictionary<int, (List<string> Src, List<string> Tgt)>>(StringComparer.Ordinal);
        try
        {
            foreach (var row in _reader.ReadTable("RSTRANFIELD",
                                                  new[] { "TRANID", "RULEID", "PARAMTYPE", "FIELDNM" },
                                                  options: ActiveVersionOption))
            {
                var fieldNm = (row.GetValueOrDefault("FIELDNM") ?? "").Trim();
                if (fieldNm.Length == 0) continue;
                var tran = row["TRANID"];
                // A RULEID that does not parse is treated as rule 0, so all such rows of one
                // transformation are pooled into one rule. That pooling can cross-wire their
                // fields.
                var rule = ToInt(row.GetValueOrDefault("RULEID")) ?? 0;
                var paramtype = (row.GetValueOrDefault("PARAMTYPE") ?? "").Trim();

                if (!byTran.TryGetValue(tran, out var byRule))
                {
                    byRule = new Dictionary<int, (List<string>, List<string>)>();
                    byTran[tran] = byRule;
                }
                if (!byRule.TryGetValue(rule, out var pair))
                {
                    pair = (new List<string>(), new List<string>());
                    byRule[rule] = pair;
                }
                // PARAMTYPE: 0 = source field, 1 = target field.
                if (paramtype == "0") pair.Src.Add(fieldNm);
                else if (paramtype == "1") pair.Tgt.Add(fieldNm);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("RSTRANFIELD unavailable — field-level lineage skipped: {Message}", ex.Message);
            return (new List<SapBwField>(), edges);
        }

        foreach (var (key, sourceType, sourceName, targetType, targetName) in _transformations)
        {
            var tranId = key.EndsWith("|#|tran", StringComparison.Ordinal) ? key[..^"|#|tran".Length] : key;
            if (!byTran.TryGetValue(tranId, out var byRule)) continue;

            var fromProvider = TlogoKey(sourceType, sourceName);
            var toProvider = TlogoKey(targetType, targetName);
            // Field lineage runs only between cube, ADSO or composite ends. Hops that start at a
            // DataSource or end at an InfoObject get no field edges.
            if (!IsProviderKey(fromProvider) || !IsProviderKey(toProvider)) continue;

            var fromName = (sourceName ?? "").Trim();
            var toName = (targetName ?? "").Trim();

            foreach (var (_, (srcFields, tgtFields)) in byRule)
            {
                // A rule with sources but no targets, or the reverse, still synthesises its fields
                // even though it adds no edge.
                foreach (var f in srcFields) EnsureField(fromProvider!, fromName, f);
                foreach (var f in tgtFields) EnsureField(toProvider!, toName, f);

                foreach (var s in srcFields)
                {
                    // Every source is wired to every target within the rule. For example, 2
                    // sources and 3 targets give 6 edges, minus identity pairs and repeats.
                    foreach (var t in tgtFields)
                    {
                        var frm = FieldKey(fromName, s);
                        var to = FieldKey(toName, t);
                        // A field mapped onto the same field key, meaning the same provider name
                        // and field name, adds no lineage.
                        if (frm == to) continue;                       // identity mapping is navigation noise
                        if (!seen.Add((frm, to))) continue;
                        edges.Add(new SapBwRelation
                        {
                            FromObjectKey = frm,
                            ToObjectKey = to,
                            DependencyType = "FIELD_TO_FIELD",
                        });
                    }
                }
            }
        }

        _logger.LogInformation("Field-level lineage: {Fields} derived fields, {Edges} field->field edges",
                               extraFields.Count, edges.Count);
        return (extraFields.Values.ToList(), edges);
    }

    // ---- Data flow -----------------------------------------------------------------------

    private List<SapBwDataSource> ScanDataSource()
    {
        var texts = LoadTexts("RSDST", "DATASOURCE", "TXTLG");
        var list = new List<SapBwDataSource>();
        foreach (var row in _reader.ReadTable("RSDS", new[] { "DATASOURCE", "LOGSYS", "OBJVERS" },
                                              options: ActiveVersionOption))
        {
            var id = row["DATASOURCE"];
            var logSys = row.TryGetValue("LOGSYS", out var ls) ? ls : "";
            // A DataSource name is only unique within its source system.
            var key = string.IsNullOrEmpty(logSys) ? $"{id}{Suf}dsrc" : $"{logSys}{Sep}{id}{Suf}dsrc";
            list.Add(new SapBwDataSource
            {
                UniqueId = key,
                ParentKey = null,
                Name = id,
                Description = texts.GetValueOrDefault(id, ""),
                SourceSystem = logSys,
                ObjectVersion = row.GetValueOrDefault("OBJVERS"),
                WebUrl = null,
            });
            _allObjectKeys.Add(key);
            if (!string.IsNullOrEmpty(logSys))
                _dataSourceOrigins.Add((logSys, key));
        }
        return list;
    }

    private List<SapBwTransformation> ScanTransformation()
    {
        var texts = LoadTexts("RSTRANT", "TRANID", "TXTLG");
        var list = new List<SapBwTransformation>();
        var synthesised = 0;
        foreach (var row in _reader.ReadTable("RSTRAN",
                     new[] { "TRANID", "SOURCETYPE", "SOURCENAME", "TARGETTYPE", "TARGETNAME", "OBJVERS" },
                     options: ActiveVersionOption))
        {
            var id = row["TRANID"];
            var key = $"{id}{Suf}tran";
            var sourceType = row.GetValueOrDefault("SOURCETYPE");
            var sourceName = row.GetValueOrDefault("SOURCENAME");
            var targetType = row.GetValueOrDefault("TARGETTYPE");
            var targetName = row.GetValueOrDefault("TARGETNAME");
            var text = texts.GetValueOrDefault(id, "");
            if (string.IsNullOrWhiteSpace(text)) synthesised++;
            list.Add(new SapBwTransformation
            {
                UniqueId = key,
                ParentKey = null,
                Name = DisplayName(text, DataflowLabel(sourceType, sourceName, targetType, targetName), id),
                Description = text,
                SourceType = sourceType,
                SourceName = sourceName,
                TargetType = targetType,
                TargetName = targetName,
                ObjectVersion = row.GetValueOrDefault("OBJVERS"),
                WebUrl = null,
            });
            _allObjectKeys.Add(key);
            // These nulls are suppressed with "!" but can still be null at runtime. TlogoKey and
            // DataflowLabel both accept null.
            _transformations.Add((key, sourceType!, sourceName!, targetType!, targetName!));
        }
        _logger.LogInformation("Transformation names: {Text} from RSTRANT text, {Synth} synthesised source→target (of {Total})",
                               list.Count - synthesised, synthesised, list.Count);
        return list;
    }

    private List<SapBwDtp> ScanDtp()
    {
        var texts = LoadTexts("RSBKDTPT", "DTP", "TXTLG");
        var list = new List<SapBwDtp>();
        var synthesised = 0;
        foreach (var row in _reader.ReadTable("RSBKDTP",
                     new[] { "DTP", "SRCTLOGO", "SRC", "TGTTLOGO", "TGT", "UPDMODE", "OBJVERS" },
                     options: ActiveVersionOption))
        {
            var id = row["DTP"];
            var key = $"{id}{Suf}dtp";
            var sourceType = row.GetValueOrDefault("SRCTLOGO");
            var sourceName = row.GetValueOrDefault("SRC");
            var targetType = row.GetValueOrDefault("TGTTLOGO");
            var targetName = row.GetValueOrDefault("TGT");
            var text = texts.GetValueOrDefault(id, "");
            if (string.IsNullOrWhiteSpace(text)) synthesised++;
            list.Add(new SapBwDtp
            {
                UniqueId = key,
                ParentKey = null,
                Name = DisplayName(text, DataflowLabel(sourceType, sourceName, targetType, targetName), id),
                Description = text,
                SourceType = sourceType,
                SourceName = sourceName,
                TargetType = targetType,
                TargetName = targetName,
                ExtractionMode = row.GetValueOrDefault("UPDMODE"),
                WebUrl = null,
            });
            _allObjectKeys.Add(key);
            _dtps.Add((key, sourceType!, sourceName!, targetType!, targetName!));
        }
        _logger.LogInformation("DTP names: {Text} from RSBKDTPT text, {Synth} synthesised source→target (of {Total})",
                               list.Count - synthesised, synthesised, list.Count);
        return list;
    }

    // ---- Queries --------------------------------------------------------------------------

    private List<SapBwQuery> ScanQuery()
    {
        var texts = LoadTexts("RSZELTTXT", "ELTUID", "TXTLG");
        try
        {
            foreach (var row in _reader.ReadTable("RSZCOMPDIR",
                         new[] { "COMPUID", "OWNER", "TSTPNM", "TSTPDAT", "CREATED", "INFOAREA" },
                         options: ActiveVersionOption))
            {
                _rszCompDir[row["COMPUID"]] = row;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("RSZCOMPDIR unavailable: {Message}", ex.Message);
        }

        var usage = QueryUsageByCompId;
        var list = new List<SapBwQuery>();
        var technicalOnly = 0;
        foreach (var row in _reader.ReadTable("RSRREPDIR", new[] { "COMPID", "COMPUID", "INFOCUBE", "COMPTYPE", "OBJVERS" },
                                              options: ActiveVersionOption))
        {
            var compId = row["COMPID"];
            // A blank COMPID is skipped so that no key of the form "|#|bex" is emitted.
            if (compId.Trim().Length == 0) continue;
            var key = $"{compId}{Suf}bex";
            // A query with no statistics shows an execution count of "0" rather than empty text.
            var stats = usage.GetValueOrDefault(compId, QueryUsage.None);
            var infoCube = row.TryGetValue("INFOCUBE", out var ic) ? ic : "";
            // This must run after the provider scans in Process, because ResolveProviderKey looks
            // the name up in _allObjectKeys.
            var providerKey = ResolveProviderKey(infoCube);
            var compUid = row.GetValueOrDefault("COMPUID") ?? "";
            _rszCompDir.TryGetValue(compUid, out var dir);
            var text = texts.GetValueOrDefault(compUid, "");
            if (string.IsNullOrWhiteSpace(text)) technicalOnly++;
            list.Add(new SapBwQuery
            {
                UniqueId = key,
                ParentKey = providerKey,
                Name = DisplayName(text, null, compId),
                Description = text,
                CompUid = compUid,
                QueryType = row.GetValueOrDefault("COMPTYPE"),
                InfoArea = dir?.GetValueOrDefault("INFOAREA"),
                Author = dir?.GetValueOrDefault("OWNER"),
                LastChangedBy = dir?.GetValueOrDefault("TSTPNM"),
                CreatedDate = FormatSapDate(dir?.GetValueOrDefault("CREATED")),
                ChangedDate = FormatSapDate(dir?.GetValueOrDefault("TSTPDAT")),
                ObjectVersion = row.GetValueOrDefault("OBJVERS"),
                ExecutionCount = stats.ExecutionCount,
                DistinctUsers = stats.DistinctUsers,
                LastUsedDate = stats.LastUsedDate,
                AvgRuntimeSec = stats.AvgRuntimeSec,
                TechnicalName = compId,
                WebUrl = null,
            });
            _allObjectKeys.Add(key);
            if (!string.IsNullOrEmpty(providerKey))
                _queries.Add((key, providerKey));
            if (!string.IsNullOrEmpty(compUid))
                _queryUids.Add((compId, compUid, key));
        }
        _logger.LogInformation("Query names: {Text} readable from RSZELTTXT, {Technical} fell back to COMPID (of {Total})",
                               list.Count - technicalOnly, technicalOnly, list.Count);
        return list;
    }

    private Dictionary<string, QueryUsage> QueryUsageByCompId => _queryUsage ??= LoadQueryUsage();

    /// <summary>Execution count, distinct users, last use and average runtime per query, from RSDDSTAT_OLAP.</summary>
    private Dictionary<string, QueryUsage> LoadQueryUsage()
    {
        var executions = new Dictionary<string, int>(StringComparer.Ordinal);
        var users = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var lastUsed = new Dictionary<string, string>(StringComparer.Ordinal);
        var runtimeSum = new Dictionary<string, double>(StringComparer.Ordinal);
        var runtimeCount = new Dictionary<string, int>(StringComparer.Ordinal);
        var rowCount = 0;
        try
        {
            foreach (var row in _reader.ReadTable("RSDDSTAT_OLAP", new[] { "OBJNAME", "UNAME", "CALDAY", "RUNTIME" }))
            {
                rowCount++;
                var name = (row.GetValueOrDefault("OBJNAME") ?? "").Trim();
                if (name.Length == 0) continue;
                executions[name] = executions.GetValueOrDefault(name) + 1;

                var user = (row.GetValueOrDefault("UNAME") ?? "").Trim();
                if (user.Length > 0)
                {
                    if (!users.TryGetValue(name, out var userSet))
                    {
                        userSet = new HashSet<string>(StringComparer.Ordinal);
                        users[name] = userSet;
                    }
                    userSet.Add(user);
                }

                var day = (row.GetValueOrDefault("CALDAY") ?? "").Trim();
                // A date written as YYYYMMDD sorts correctly as text, so the ordinal comparison
                // keeps the latest day. Dates that are all zeros or not 8 characters long are
                // ignored.
                if (day.Length == 8 && day != "00000000"
                    && (!lastUsed.TryGetValue(name, out var previous) || string.CompareOrdinal(day, previous) > 0))
                    lastUsed[name] = day;

                // Runtimes that cannot be read are left out of both the sum and the count. The
                // average is therefore taken only over rows that parsed.
                if (ParseSapDecimal(row.GetValueOrDefault("RUNTIME")) is { } runtime)
                {
                    runtimeSum[name] = runtimeSum.GetValueOrDefault(name) + runtime;
                    runtimeCount[name] = runtimeCount.GetValueOrDefault(name) + 1;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("RSDDSTAT_OLAP unavailable — query usage statistics skipped: {Message}", ex.Message);
            return new Dictionary<string, QueryUsage>(StringComparer.Ordinal);
        }

        var result = new Dictionary<string, QueryUsage>(executions.Count, StringComparer.Ordinal);
        foreach (var (name, count) in executions)
        {
            // Example: runtimes of 1.5 and 2.0 give "1.75". A query with no readable runtime gets
            // an empty string rather than "0.00".
            var avgRuntime = runtimeCount.GetValueOrDefault(name) > 0
                ? (runtimeSum[name] / runtimeCount[name]).ToString("F2", CultureInfo.InvariantCulture)
                : "";
            var distinctUsers = users.TryGetValue(name, out var userSet) ? userSet.Count : 0;
            result[name] = new QueryUsage(
                count.ToString(CultureInfo.InvariantCulture),
                distinctUsers.ToString(CultureInfo.InvariantCulture),
                FormatSapDate(lastUsed.GetValueOrDefault(name)) ?? "",
                avgRuntime);
        }
        _logger.LogInformation("Query usage: {Objects} named objects aggregated from {Rows} RSDDSTAT_OLAP rows",
                               result.Count, rowCount);
        return result;
    }

    private RszModel Rsz => _rsz ??= LoadRszModel();

    /// <summary>The BEx element graph: parent → children, element types, bindings, texts and restrictions.</summary>
    private RszModel LoadRszModel()
    {
        var model = new RszModel();
        SafeLoad("RSZELTXREF", new[] { "SELTUID", "TELTUID", "LAYTP", "POSN" }, row =>
        {
            var parent = row["SELTUID"];
            if (!model.Edges.TryGetValue(parent, out var children))
            {
                children = new List<(int Position, string LayoutType, string Child)>();
                model.Edges[parent] = children;
            }
            children.Add((ToInt(row.GetValueOrDefault("POSN")) ?? 0,
                          row.GetValueOrDefault("LAYTP") ?? "",
                          row.GetValueOrDefault("TELTUID") ?? ""));
        });
        SafeLoad("RSZELTDIR", new[] { "ELTUID", "DEFTP" }, row =>
        {
            model.Deftp[row["ELTUID"]] = row.GetValueOrDefault("DEFTP") ?? "";
        });
        SafeLoad("RSZELTPROP", new[] { "ELTUID", "S_OBJ" }, row =>
        {
            var bound = row.GetValueOrDefault("S_OBJ");
            if (!string.IsNullOrEmpty(bound))
                model.Binding[row["ELTUID"]] = bound;
        });
        LoadEltTexts(model.TextShort, model.TextLong);
        SafeLoad("RSZRANGE", new[] { "ELTUID", "IOBJNM", "SIGN", "OPT" }, row =>
        {
            var iobjnm = row.GetValueOrDefault("IOBJNM");
            if (string.IsNullOrEmpty(iobjnm)) return;
            var elt = row["ELTUID"];
            if (!model.RangeByElt.TryGetValue(elt, out var ranges))
            {
                ranges = new List<(string Iobjnm, string Sign, string Option)>();
                model.RangeByElt[elt] = ranges;
            }
            ranges.Add((iobjnm, row.GetValueOrDefault("SIGN") ?? "", row.GetValueOrDefault("OPT") ?? ""));
        });
        _logger.LogInformation("RSZ model: {Parents} element parents, {Deftp} element types, {Ranges} restricted elements",
                               model.Edges.Count, model.Deftp.Count, model.RangeByElt.Count);
        return model;
    }

    private (List<SapBwQueryField> Fields, List<SapBwQueryFilter> Filters) ScanQueryAttributes()
    {
        var fields = new List<SapBwQueryField>();
        var filters = new List<SapBwQueryFilter>();
        // Reading Rsz here triggers the lazy load of the BEx element tables if
        // ScanReusableComponents has not already loaded them.
        if (_queryUids.Count == 0 || Rsz.Edges.Count == 0)
        {
            _logger.LogWarning("UC2 query attributes skipped: {Queries} queries, {Parents} RSZELTXREF parents",
                               _queryUids.Count, Rsz.Edges.Count);
            return (fields, filters);
        }

        var iobjTexts = LoadTexts("RSDIOBJT", "IOBJNM", "TXTLG");
        foreach (var (compId, compUid, queryKey) in _queryUids)
            WalkQuery(compId, compUid, queryKey, iobjTexts, fields, filters);

        _logger.LogInformation("UC2: {Fields} query attributes, {Filters} query filters", fields.Count, filters.Count);
        return (fields, filters);
    }

    /// <summary>A 25-character upper-case alphanumeric element uid.</summary>
    private static bool IsEltUid(string? s) =>
        !string.IsNullOrEmpty(s) && s.Length == 25 && s.All(ch => ch is >= 'A' and <= 'Z' or >= '0' and <= '9');

    private static string? AxisOf(string laytp) => laytp switch
    {
        "ROW" => "rows",
        "COL" => "columns",
        "AGG" => "free",
        "VAR" => "variable",
        _ => null,
    };

    /// <summary>Elements visited per query before the walk stops.</summary>
    private const int MaxWalkElements = 800;

    /// <summary>
    /// Breadth-first walk of one query's element graph. Selections placed on an axis become query
    /// fields, restrictions become query filters, and every reusable component met on the way
    /// gets a component → query edge.
    /// </summary>
    private void WalkQuery(string compid, string compuid, string queryKey, Dictionary<string, string> iobjTexts,
                           List<SapBwQueryField> fields, List<SapBwQueryFilter> filters)
    {
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var emittedFields = new HashSet<string>(StringComparer.Ordinal);
        var emittedFilters = new HashSet<string>(StringComparer.Ordinal);
        var ordinal = 0;
        var queue = new Queue<(string EltUid, string? Axis)>();
        queue.Enqueue((compuid, null));

        // This stops after 800 distinct elements. The logged "remaining" count is the queue
        // length, which can include duplicates and elements already visited, so it overstates the
        // number of unvisited elements.
        while (queue.Count > 0 && visited.Count < MaxWalkElements)
        {
            var (elt, axis) = queue.Dequeue();
            // Element graphs can share children or loop back on themselves. Without this set, a
            // cycle would keep refilling the queue until the cap was reached.
            if (!visited.Add(elt)) continue;

            // This depends on ScanReusableComponents having filled _reusableComponentKeys first,
            // which is why Process scans reusables before query attributes. Variables are never
            // added to that map, so they get no component→query edge.
            if (_reusableComponentKeys.TryGetValue(elt, out var componentKey))
                _componentQueryEdges.Add((componentKey, queryKey));

            if (Rsz.RangeByElt.TryGetValue(elt, out var ranges))
            {
                foreach (var (iobjnm, sign, opt) in ranges)
                {
                    // The filter is de-duplicated per query on characteristic, sign and option.
                    // For example, two ranges "0CALMONTH I BT" reached through different elements
                    // yield one filter. The values are not part of the key, and FilterValue is
                    // never filled.
                    if (!emittedFilters.Add(iobjnm + Sep + sign + opt)) continue;
                    filters.Add(new SapBwQueryFilter
                    {
                        UniqueId = $"{compid}{Sep}{iobjnm}{Sep}{sign}{opt}{Suf}qflt",
                        ParentKey = queryKey,
                        Name = iobjnm,
                        Description = iobjTexts.GetValueOrDefault(iobjnm, ""),
                        FilterCharacteristic = iobjnm,
                        FilterOperator = DecodeFilterOperator(sign, opt),
                        FilterSign = sign,
                        FilterValue = null,
                        WebUrl = null,
                    });
                }
            }

            var deftp = Rsz.Deftp.GetValueOrDefault(elt, "");
            var textLong = Rsz.TextLong.GetValueOrDefault(elt, "");
            var textShort = Rsz.TextShort.GetValueOrDefault(elt, "");
            var binding = Rsz.Binding.GetValueOrDefault(elt, "");
            // When S_OBJ holds another element's uid rather than an InfoObject name, the binding
            // is not shown as the technical name.
            var technicalName = IsEltUid(binding) ? "" : binding;
            var name = !string.IsNullOrEmpty(textLong) ? textLong
                     : !string.IsNullOrEmpty(textShort) ? textShort
                     : technicalName;

            // Only SEL elements that sit on an axis and have a readable name become fields. A name
            // that is itself a bare 25-character element uid is rejected as having no usable
            // label.
            if (axis != null && deftp == "SEL" && !string.IsNullOrEmpty(name) && !IsEltUid(name) && emittedFields.Add(elt))
            {
                fields.Add(new SapBwQueryField
                {
                    UniqueId = $"{compid}{Sep}{elt}{Suf}qfld",
                    ParentKey = queryKey,
                    Name = name,
                    Description = textLong,
                    Axis = axis,
                    TechnicalName = string.IsNullOrEmpty(technicalName) ? null : technicalName,
                    TextShort = string.IsNullOrEmpty(textShort) ? null : textShort,
                    TextMedium = null,
                    TextLong = string.IsNullOrEmpty(textLong) ? null : textLong,
                    OrdinalPosition = ++ordinal,
                    WebUrl = null,
                });
            }

            if (Rsz.Edges.TryGetValue(elt, out var children))
            {
                // Children are enqueued in POSN order, which gives OrdinalPosition its meaning
                // within the breadth-first order. Equal positions keep their load order because
                // OrderBy is stable.
                foreach (var (_, layoutType, child) in children.OrderBy(c => c.Position))
                    queue.Enqueue((child, AxisOf(layoutType) ?? axis));
            }
        }

        if (queue.Count > 0)
            _logger.LogWarning("UC2 walk for query {CompId} hit the {Cap}-element cap with {Remaining} element(s) "
                               + "unvisited — its attributes/filters may be incomplete", compid, MaxWalkElements, queue.Count);
    }

    /// <summary>Reads a SIGN/OPT range pair as words; an exclusion (SIGN = E) inverts the operator.</summary>
    private static string DecodeFilterOperator(string? sign, string? opt)
    {
        var op = (opt ?? "").Trim().ToUpperInvariant();
        if (op.Length == 0) return "";
        var exclude = string.Equals((sign ?? "").Trim(), "E", StringComparison.OrdinalIgnoreCase);
        return op switch
        {
            "EQ" => exclude ? "is not equal to" : "is equal to",
            "NE" => exclude ? "is equal to" : "is not equal to",
            "BT" => exclude ? "is not between" : "is between",
            "NB" => exclude ? "is between" : "is not between",
            "LE" => exclude ? "is not <=" : "is <=",
            "LT" => exclude ? "is not <" : "is <",
            "GE" => exclude ? "is not >=" : "is >=",
            "GT" => exclude ? "is not >" : "is >",
            "CP" => exclude ? "does not match pattern" : "matches pattern",
            "NP" => exclude ? "matches pattern" : "does not match pattern",
            "AL" => "all values",
            _ => op,
        };
    }

    /// <summary>Short and long element texts from RSZELTTXT, with the same language preference as LoadTexts.</summary>
    private void LoadEltTexts(Dictionary<string, string> shortOut, Dictionary<string, string> longOut)
    {
        var pref = (string.IsNullOrEmpty(_connectionOptions.Lang) ? "E" : _connectionOptions.Lang[..1])
            .ToUpperInvariant();
        var byElt = new Dictionary<string, Dictionary<string, (string Short, string Long)>>(StringComparer.Ordinal);
        try
        {
            foreach (var row in _reader.ReadTable("RSZELTTXT", new[] { "ELTUID", "TXTSH", "TXTLG", "LANGU" },
                                                  options: ActiveVersionOption))
            {
                var elt = row["ELTUID"];
                if (!byElt.TryGetValue(elt, out var langs))
                {
                    langs = new Dictionary<string, (string Short, string Long)>(StringComparer.Ordinal);
                    byElt[elt] = langs;
                }
                langs[row.GetValueOrDefault("LANGU") ?? ""] =
                    (row.GetValueOrDefault("TXTSH") ?? "", row.GetValueOrDefault("TXTLG") ?? "");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("RSZELTTXT unavailable: {Message}", ex.Message);
            return;
        }

        foreach (var (elt, langs) in byElt)
        {
            (string Short, string Long)? picked = null;
            foreach (var lang in new[] { pref, "E", "D" })
            {
                if (langs.TryGetValue(lang, out var candidate)
                    && (!string.IsNullOrEmpty(candidate.Long) || !string.IsNullOrEmpty(candidate.Short)))
                {
                    picked = candidate;
                    break;
                }
            }
            // If no language row has any text, picked stays null and reading .Value below throws.
            // This throw is not caught by the try block above.
            picked ??= langs.Values.FirstOrDefault(x => !string.IsNullOrEmpty(x.Long) || !string.IsNullOrEmpty(x.Short));

            var (shortText, longText) = picked.Value;
            if (!string.IsNullOrEmpty(shortText)) shortOut[elt] = shortText;
            if (!string.IsNullOrEmpty(longText)) longOut[elt] = longText;
        }
    }

    /// <summary>Reads one table row by row; an unavailable table is logged and treated as empty.</summary>
    private void SafeLoad(string table, IReadOnlyList<string> fieldsWanted, Action<IReadOnlyDictionary<string, string>> onRow)
    {
        try
        {
            foreach (var row in _reader.ReadTable(table, fieldsWanted, options: ActiveVersionOption))
                onRow(row);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("{Table} unavailable: {Message}", table, ex.Message);
        }
    }

    // ---- Entities -------------------------------------------------------------

    /// <summary>
    /// The data-flow endpoint types. Source systems are derived from the DataSources' LOGSYS and
    /// from the dataflow endpoints rather than read from RSLOGSYS. InfoSources, Open Hub
    /// destinations and Open ODS views merge their directory tables with every name the data flow
    /// references. No LOGSYS filtering is applied.
    ///
    /// RSTS_ORIGIN_OF_SOURCESYS is deliberately NOT queried: on a NW 7.50 SP02 system RFC_READ_TABLE
    /// hangs indefinitely reading it (even with field list + ROWCOUNT).
    /// </summary>
    private (List<SapBwSourceSystem> SourceSystems, List<SapBwInfoSource> InfoSources, List<SapBwOpenHub> OpenHubs,
            List<SapBwOpenOdsView> OpenOdsViews) ScanDerivedTypes()
    {
        var lsys = new SortedSet<string>(StringComparer.Ordinal);
        var trcs = new SortedSet<string>(StringComparer.Ordinal);
        var dest = new SortedSet<string>(StringComparer.Ordinal);
        var fbpa = new SortedSet<string>(StringComparer.Ordinal);

        // Source systems come only from DataSource LOGSYS values and LSYS references. A system
        // that none of these name is not emitted.
        foreach (var (logSys, _) in _dataSourceOrigins) lsys.Add(logSys);
        // The xref rows are loaded lazily here and then reused by ExtractDependencies.
        foreach (var x in ObjectXref)
        {
            Remember(x.Tlogo, x.Objnm);
            Remember(x.TlogoDep, x.ObjnmDep);
        }
        foreach (var (_, srcType, srcName, tgtType, tgtName) in _transformations)
        {
            Remember(srcType, srcName);
            Remember(tgtType, tgtName);
        }
        foreach (var (_, srcType, srcName, tgtType, tgtName) in _dtps)
        {
            Remember(srcType, srcName);
            Remember(tgtType, tgtName);
        }

        void Remember(string? tlogo, string? name)
        {
            var n = (name ?? "").Trim();
            if (n.Length == 0) return;
            switch ((tlogo ?? "").Trim().ToUpperInvariant())
            {
                case "LSYS": lsys.Add(n); break;
                case "TRCS": trcs.Add(n); break;
                case "DEST": dest.Add(n); break;
                case "FBPA": fbpa.Add(n); break;
            }
        }

        var sourceSystems = BuildDerived(lsys, SapBwEntityKey.SourceSystem.ShortName,
            (key, name) => new SapBwSourceSystem { UniqueId = key, ParentKey = null, Name = name, Description = "" }).ToList();

        var infoSources = MergeRealAndDerived("infosource", ReadInfoSources(), trcs, SapBwEntityKey.InfoSource.ShortName,
            (key, name) => new SapBwInfoSource { UniqueId = key, ParentKey = null, Name = name, Description = "", InfoArea = "" });

        var openHubs = MergeRealAndDerived("open_hub", ReadOpenHubs(), dest, SapBwEntityKey.OpenHub.ShortName,
            (key, name) => new SapBwOpenHub { UniqueId = key, ParentKey = null, Name = name, Description = "",
                                              DestinationType = "", DestinationSubtype = "", SourceSystem = "" });

        var openOdsViews = MergeRealAndDerived("open_ods_view", ReadOpenOdsViews(), fbpa, SapBwEntityKey.OpenOdsView.ShortName,
            (key, name) => new SapBwOpenOdsView { UniqueId = key, ParentKey = null, Name = name, Description = "", InfoArea = "" });

        _logger.LogInformation(
            "Endpoint types: {Lsys} source systems, {Trcs} InfoSources, {Dest} Open Hub destinations, "
            + "{Fbpa} Open ODS views", sourceSystems.Count, infoSources.Count, openHubs.Count, openOdsViews.Count);
        return (sourceSystems, infoSources, openHubs, openOdsViews);
    }

    /// <summary>
    /// Merge the real directory rows with the names referenced by the data flow. Keyed on the name
    /// alone: one InfoSource can read from many source systems, and keying on
    /// "NAME|#|LOGSYS" emitted one row per hop with colliding object keys.
    /// </summary>
    private List<T> MergeRealAndDerived<T>(string label, SortedDictionary<string, T> real, IEnumerable<string> derivedNames,
                                           string shortName, Func<string, string, T> buildFallback)
    {
        var fromRealTable = real.Count;
        var added = 0;
        foreach (var name in derivedNames)
        {
            // The directory row wins over a derived name. A derived name only fills a gap with an
            // empty description.
            if (real.ContainsKey(name)) continue;
            real[name] = buildFallback($"{name}{Suf}{shortName}", name);
            added++;
        }
        foreach (var name in real.Keys)
            _allObjectKeys.Add($"{name}{Suf}{shortName}");
        _logger.LogInformation("{Label}: {Total} objects ({Real} from the directory table, {Fallback} derived-name fallbacks)",
                               label, real.Count, fromRealTable, added);
        return real.Values.ToList();
    }

    /// <summary>
    /// RSBOHDEST allows several OHDEST rows per OBJVERS, which would otherwise post one row per
    /// version with an identical UniqueId (and hang the polymorphic import).
    /// The text is read from its own language table: the directory carries no TXTLG column.
    /// </summary>
    private SortedDictionary<string, SapBwOpenHub> ReadOpenHubs()
    {
        var texts = LoadTexts("RSBOHDESTT", "OHDEST", "TXTLG");
        var rows = new SortedDictionary<string, SapBwOpenHub>(StringComparer.Ordinal);
        SafeLoad("RSBOHDEST", new[] { "OHDEST", "DESTTYPE", "DESTSUBTYPE", "LOGSYS" }, row =>
        {
            var name = (row.GetValueOrDefault("OHDEST") ?? "").Trim();
            if (name.Length == 0) return;
            // If several rows share a name, the row read last overwrites the earlier ones. This
            // keeps one object per name.
            rows[name] = new SapBwOpenHub
            {
                UniqueId = $"{name}{Suf}{SapBwEntityKey.OpenHub.ShortName}",
                ParentKey = null,
                Name = name,
                Description = texts.GetValueOrDefault(name, ""),
                DestinationType = row.GetValueOrDefault("DESTTYPE") ?? "",
                DestinationSubtype = row.GetValueOrDefault("DESTSUBTYPE") ?? "",
                SourceSystem = row.GetValueOrDefault("LOGSYS") ?? "",
            };
        });
        return rows;
    }

    /// <summary>FBPNAME allows several rows per OBJVERS — same de-dupe rule as Open Hub.</summary>
    private SortedDictionary<string, SapBwOpenOdsView> ReadOpenOdsViews()
    {
        var texts = LoadTexts("RSFBPT", "FBPNAME", "TXTLG");
        var rows = new SortedDictionary<string, SapBwOpenOdsView>(StringComparer.Ordinal);
        SafeLoad("RSFBP", new[] { "FBPNAME", "INFOAREA" }, row =>
        {
            var name = (row.GetValueOrDefault("FBPNAME") ?? "").Trim();
            if (name.Length == 0) return;
            rows[name] = new SapBwOpenOdsView
            {
                UniqueId = $"{name}{Suf}{SapBwEntityKey.OpenOdsView.ShortName}",
                ParentKey = null,
                Name = name,
                Description = texts.GetValueOrDefault(name, ""),
                InfoArea = row.GetValueOrDefault("INFOAREA") ?? "",
            };
        });
        return rows;
    }

    /// <summary>
    /// The InfoSource name is read from its own language table RSKSNEWT, exactly as for every
    /// other dictionary.
    /// </summary>
    private SortedDictionary<string, SapBwInfoSource> ReadInfoSources()
    {
        var texts = LoadTexts("RSKSNEWT", "ISOURCE", "TXTLG");
        var rows = new SortedDictionary<string, SapBwInfoSource>(StringComparer.Ordinal);
        SafeLoad("RSKSNEW", new[] { "ISOURCE", "INFOAREA" }, row =>
        {
            var name = (row.GetValueOrDefault("ISOURCE") ?? "").Trim();
            if (name.Length == 0) return;
            rows[name] = new SapBwInfoSource
            {
                UniqueId = $"{name}{Suf}{SapBwEntityKey.InfoSource.ShortName}",
                ParentKey = null,
                Name = name,
                Description = texts.GetValueOrDefault(name, ""),
                InfoArea = row.GetValueOrDefault("INFOAREA") ?? "",
            };
        });
        return rows;
    }

    private List<T> BuildDerived<T>(IEnumerable<string> names, string shortName, Func<string, string, T> build)
    {
        var list = new List<T>();
        foreach (var name in names)
        {
            var key = $"{name}{Suf}{shortName}";
            list.Add(build(key, name));
            _allObjectKeys.Add(key);
        }
        return list;
    }

    // ---- Process chains --------------------------------------------------------

    /// <summary>
    /// ONE row per REAL CHAIN, keyed on CHAIN_ID. RSPCCHAIN stores one row per process step, so its
    /// chain ids are collected into a set; duplicate object names would make the registry import
    /// reject the whole batch. When RSPCCHAIN yields nothing, the chains of
    /// RSPCCHAINATTR are used instead.
    /// </summary>
    private List<SapBwProcessChain> ScanProcessChains()
    {
        var texts = LoadTexts("RSPCCHAINT", "CHAIN_ID", "TXTLG");

        // Status, activity flag, change stamp and application, per chain.
        var attrs = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
        SafeLoad("RSPCCHAINATTR", new[] { "CHAIN_ID", "OBJSTAT", "ACTIVFL", "TSTPNM", "CREATED", "APPLNM" }, row =>
        {
            attrs[row["CHAIN_ID"]] = row;
        });

        // A scheduling event and its date/time/period live on RSPCTRIGGER, keyed by VARIANTE.
        var triggers = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
        SafeLoad("RSPCTRIGGER", new[] { "VARIANTE", "SDLSTRTDT", "SDLSTRTTM", "PERIODIC",
                                        "PRDMINS", "PRDHOURS", "PRDDAYS", "PRDWEEKS", "PRDMONTHS" }, row =>
        {
            triggers[row["VARIANTE"]] = row;
        });

        // One pass over the process structure: how many nodes each chain has, which DTPs it runs,
        // which nested chains it calls, and which trigger it is scheduled by.
        var stepCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        var triggerVariant = new Dictionary<string, string>(StringComparer.Ordinal);   // chain → trigger variant
        var dtpSteps = new List<(string ChainId, string DtpName)>();
        var nestedSteps = new List<(string ChainId, string ChildChainId)>();
        SafeLoad("RSPCCHAIN", new[] { "CHAIN_ID", "TYPE", "VARIANTE" }, row =>
        {
            var chainId = (row.GetValueOrDefault("CHAIN_ID") ?? "").Trim();
            if (chainId.Length == 0) return;
            // RSPCCHAIN has one row per step, so the set collapses the rows into one entry per
            // chain. SortedSet also fixes the output order.
            _processChainIds.Add(chainId);
            stepCounts[chainId] = stepCounts.GetValueOrDefault(chainId) + 1;

            var variant = (row.GetValueOrDefault("VARIANTE") ?? "").Trim();
            if (variant.Length == 0) return;
            switch ((row.GetValueOrDefault("TYPE") ?? "").Trim().ToUpperInvariant())
            {
                // TryAdd keeps the first trigger step met for each chain, and later triggers are
                // ignored.
                case "TRIGGER": triggerVariant.TryAdd(chainId, variant); break;
                case "DTP_LOAD": dtpSteps.Add((chainId, variant)); break;
                case "CHAIN": nestedSteps.Add((chainId, variant)); break;
            }
        });

        // Fallback: no RSPCCHAIN rows, so the chains come from RSPCCHAINATTR; no step counts on this path.
        if (_processChainIds.Count == 0)
            foreach (var name in attrs.Keys) _processChainIds.Add(name);

        var list = new List<SapBwProcessChain>();
        foreach (var chainId in _processChainIds)
        {
            var key = $"{chainId}{Suf}{SapBwEntityKey.ProcessChain.ShortName}";
            attrs.TryGetValue(chainId, out var attr);
            IReadOnlyDictionary<string, string>? trigger = null;
            // A chain whose trigger variant has no RSPCTRIGGER row gets an empty period and next
            // start, and is shown as on demand.
            if (triggerVariant.TryGetValue(chainId, out var variant)) triggers.TryGetValue(variant, out trigger);

            var periodic = trigger?.GetValueOrDefault("PERIODIC") ?? "";
            var isPeriodic = string.Equals(periodic.Trim(), "X", StringComparison.OrdinalIgnoreCase);

            list.Add(new SapBwProcessChain
            {
                UniqueId = key,
                ParentKey = null,
                Name = chainId,
                Description = texts.GetValueOrDefault(chainId, ""),
                ChainStatus = attr?.GetValueOrDefault("OBJSTAT") ?? "",
                IsActive = string.Equals((attr?.GetValueOrDefault("ACTIVFL") ?? "").Trim(), "X", StringComparison.OrdinalIgnoreCase) ? "Yes" : "No",
                LastChangedBy = attr?.GetValueOrDefault("TSTPNM") ?? "",
                CreatedDate = FormatSapDate(attr?.GetValueOrDefault("CREATED")),
                Application = attr?.GetValueOrDefault("APPLNM") ?? "",
                // A chain without a periodic trigger is launched on demand — the absent row is
                // not a missing value.
                ScheduleType = isPeriodic ? "Periodic" : "On demand",
                SchedulePeriod = HumaniseSchedulePeriod(trigger),
                NextStart = FormatNextStart(trigger),
                StepCount = stepCounts.GetValueOrDefault(chainId).ToString(System.Globalization.CultureInfo.InvariantCulture),
            });
            _allObjectKeys.Add(key);
        }

        // DTP steps are turned into edges without checking that the DTP exists. The alias check in
        // ExtractDependencies filters out unknown ones later.
        foreach (var (chainId, dtpName) in dtpSteps)
            _chainDtpSteps.Add(($"{chainId}{Suf}{SapBwEntityKey.ProcessChain.ShortName}",
                               $"{dtpName}{Suf}{SapBwEntityKey.Dtp.ShortName}"));

        // Only nested steps that name a known chain become edges.
        var skippedNested = 0;
        foreach (var (chainId, childId) in nestedSteps)
        {
            if (!_processChainIds.Contains(childId)) { skippedNested++; continue; }
            _chainChainSteps.Add(($"{chainId}{Suf}{SapBwEntityKey.ProcessChain.ShortName}",
                                  $"{childId}{Suf}{SapBwEntityKey.ProcessChain.ShortName}"));
        }

        _logger.LogInformation(
            "Phase-4 process chains: {Chains} chains, {Steps} steps, {Scheduled} scheduled by a trigger, "
            + "{DtpSteps} DTP_LOAD steps, {Nested} nested-chain steps ({Skipped} skipped — unknown chain id)",
            list.Count, stepCounts.Values.Sum(), triggerVariant.Count, _chainDtpSteps.Count,
            _chainChainSteps.Count, skippedNested);
        return list;
    }

    /// <summary>BW trigger PRD* rows are zero-padded digit strings; only the non-zero ones are shown.</summary>
    private static string HumaniseSchedulePeriod(IReadOnlyDictionary<string, string>? trigger)
    {
        if (trigger is null) return "";
        var parts = new List<string>();
        void Part(string column, string unit)
        {
            var n = ToInt(trigger.GetValueOrDefault(column)) ?? 0;
            // Example: a PRDDAYS of "001" and a PRDHOURS of "006" read "Every 1 day 6 hours".
            // Values that are zero or cannot be parsed are left out.
            if (n > 0) parts.Add(n.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + unit + (n == 1 ? "" : "s"));
        }
        Part("PRDMONTHS", "month");
        Part("PRDWEEKS", "week");
        Part("PRDDAYS", "day");
        Part("PRDHOURS", "hour");
        Part("PRDMINS", "minute");
        return parts.Count == 0 ? "" : "Every " + string.Join(" ", parts);
    }

    /// <summary>SDLSTRTDT is a YYYYMMDD char(8); SDLSTRTTM is HHMMSS. Returns "" for the unset 00000000.</summary>
    private static string FormatNextStart(IReadOnlyDictionary<string, string>? trigger)
    {
        var date = FormatSapDate(trigger?.GetValueOrDefault("SDLSTRTDT"));
        return date is null ? "" : date + " " + FormatSapTime(trigger?.GetValueOrDefault("SDLSTRTTM"));
    }

    private static string FormatSapTime(string? v)
    {
        // Keep only the digits, then split into hours / minutes / seconds.
        var digits = new string((v ?? "").Where(char.IsDigit).ToArray());
        // Example: "0930" is padded to "000930" and read as "00:09:30". Any digits beyond the
        // first six are dropped.
        digits = digits.Length >= 6 ? digits[..6] : digits.PadLeft(6, '0');
        return $"{digits[..2]}:{digits[2..4]}:{digits[4..6]}";
    }

    private List<XrefRow> ObjectXref =>
        _objectXref ??= LoadObjectXref();

    private List<XrefRow> LoadObjectXref()
    {
        var rows = new List<XrefRow>();
        try
        {
            foreach (var row in _reader.ReadTable("RSOOBJXREF",
                new[] { "TLOGO", "OBJNM", "TLOGO_DEP", "OBJNM_DEP" },
                new[] { "ASC_TYPE = '005'", "AND OBJVERS = 'A'" }))
            {
                rows.Add(new XrefRow(row.GetValueOrDefault("TLOGO") ?? "", row.GetValueOrDefault("OBJNM") ?? "",
                                     row.GetValueOrDefault("TLOGO_DEP") ?? "", row.GetValueOrDefault("OBJNM_DEP") ?? ""));
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("RSOOBJXREF unavailable — composition edges and derived types degraded: {Message}",
                               ex.Message);
        }
        return rows;
    }

    /// <summary>
    /// Data-flow lineage, hop by hop (the host's star schema):
    ///   source provider → transformation → target provider → query (FLOW)
    /// plus DataSource → transformation, DataSource → DTP → target (the load path) and
    /// SOURCE_SYSTEM → DataSource (ownership). Every endpoint is alias-checked.
    ///
    /// Direction is fixed by the data: RSTRAN SOURCETYPE/SOURCENAME is the provider side,
    /// TARGETTYPE/TARGETNAME the target side; RSDS is the data-source side.
    /// </summary>
    private List<SapBwRelation> ExtractDependencies()
    {
        var edges = new List<SapBwRelation>();
        var seen = new HashSet<(string, string)>();

        void Add(string? frm, string? to, string dtype)
        {
            if (string.IsNullOrEmpty(frm) || string.IsNullOrEmpty(to)) return;
            // Edges are only emitted between keys that this run actually wrote. A name that
            // resolves to an object type that was not scanned, or to an unknown provider, drops
            // the edge instead of leaving it dangling.
            if (!_allObjectKeys.Contains(frm) || !_allObjectKeys.Contains(to)) return;  // alias check
            if (!seen.Add((frm, to))) return;
            edges.Add(new SapBwRelation { FromObjectKey = frm, ToObjectKey = to, DependencyType = dtype });
        }

        foreach (var (tranKey, srcType, srcName, tgtType, tgtName) in _transformations)
        {
            var provider = TlogoKey(srcType, srcName);
            var tgtKey = TlogoKey(tgtType, tgtName);

            if (provider is not null)
            {
                var edgeType = string.Equals(srcType, "RSDS", StringComparison.OrdinalIgnoreCase)
                    ? "DATASOURCE_TO_TRANSFORMATION" : "SOURCE_PROVIDER_TO_TRANSFORMATION";
                Add(provider, tranKey, edgeType);
            }

            // The TARGET side is derived the SAME way as the source side, so an InfoObject target
            // is reached as readily as a provider.
            if (tgtKey is not null)
                Add(tranKey, tgtKey, "TRANSFORMATION_TO_TARGET");
        }

        foreach (var (dtpKey, srcType, srcName, tgtType, tgtName) in _dtps)
        {
            var provider = TlogoKey(srcType, srcName);
            var tgtKey = TlogoKey(tgtType, tgtName);
            if (provider is not null)
            {
                var edgeType = string.Equals(srcType, "RSDS", StringComparison.OrdinalIgnoreCase)
                    ? "DATASOURCE_TO_DTP" : "SOURCE_PROVIDER_TO_DTP";
                Add(provider, dtpKey, edgeType);
            }
            if (tgtKey is not null)
                Add(dtpKey, tgtKey, "DTP_TO_TARGET");
        }

        foreach (var (queryKey, providerKey) in _queries)
            Add(providerKey, queryKey, "PROVIDER_TO_QUERY");

        // Source system → each DataSource that names it as its LOGSYS.
        foreach (var (logSys, dataSourceKey) in _dataSourceOrigins)
            Add($"{logSys}{Suf}{SapBwEntityKey.SourceSystem.ShortName}", dataSourceKey, "SOURCE_SYSTEM_TO_DATASOURCE");

        // Reusable component (ckf / rkf) → every query whose element graph reaches it.
        foreach (var (componentKey, queryKey) in _componentQueryEdges)
            Add(componentKey, queryKey, "COMPONENT_TO_QUERY");

        // A process chain runs its DTP load steps, and a chain can also call another chain.
        foreach (var (chainKey, dtpKey) in _chainDtpSteps)
            Add(chainKey, dtpKey, "PROCESS_CHAIN_TO_DTP");
        foreach (var (chainKey, childChainKey) in _chainChainSteps)
            Add(chainKey, childChainKey, "PROCESS_CHAIN_TO_PROCESS_CHAIN");

        // Composite parts: RSOOBJXREF association type 005. TLOGO/_DEP are TLOGO-coded, so they go
        // through the same alias mapping as every other object reference instead of assuming the key suffix.
        foreach (var x in ObjectXref)
        {
            var dep = TlogoKey(x.TlogoDep, x.ObjnmDep);
            var provider = TlogoKey(x.Tlogo, x.Objnm);
            // The direction runs from the dependent part to the composite provider.
            Add(dep, provider, "COMPOSITE_PART_TO_PROVIDER");
        }

        if (_unmappedTlogos.Count > 0)
            _logger.LogWarning("Lineage: {Count} reference(s) skipped for unmapped TLOGO codes: {Codes}. "
                               + "Add a TlogoKey case if any of these name objects this scanner emits (gotcha #32).",
                               _unmappedTlogos.Values.Sum(),
                               string.Join(", ", _unmappedTlogos.OrderByDescending(p => p.Value)
                                                                .Select(p => $"{p.Key}={p.Value}")));

        _logger.LogInformation("Lineage: {Count} edges", edges.Count);
        return edges;
    }

    /// <summary>RSRREPDIR's INFOCUBE names a BW/4 HCPR composite as readily as a cube.</summary>
    private string? ResolveProviderKey(string? providerName)
    {
        if (string.IsNullOrEmpty(providerName)) return null;
        // The order decides which key wins when a cube, an ADSO and a composite share one name.
        // The cube is tried first.
        foreach (var suffix in new[] { "cube", "adso", "hcpr" })
        {
            var candidate = providerName + Suf + suffix;
            if (_allObjectKeys.Contains(candidate)) return candidate;
        }
        // When no scanned provider matches, the key falls back to the cube form. The alias check
        // in ExtractDependencies drops the PROVIDER_TO_QUERY edge if that key was never emitted,
        // so an unresolved provider produces no edge rather than a dangling one. Even so, the
        // query row still carries this key as its ParentKey.
        return providerName + $"{Suf}cube";   // best-effort; the alias check drops it if unresolvable
    }

    /// <summary>
    /// Reusable RSZCOMPDIR components that are not themselves a named query, classified by their
    /// element type: CKF = calculated key figure, SEL = restricted key figure, VAR = variable.
    /// </summary>
    private (List<SapBwCalcKeyFigure> CalculatedKeyFigures, List<SapBwRestrictedKeyFigure> RestrictedKeyFigures,
            List<SapBwQueryVariable> Variables) ScanReusableComponents()
    {
        var calculated = new List<SapBwCalcKeyFigure>();
        var restricted = new List<SapBwRestrictedKeyFigure>();
        var variables = new List<SapBwQueryVariable>();
        if (_rszCompDir.Count == 0)
        {
            _logger.LogWarning("RSZCOMPDIR empty — reusable RSZ components (ckf / rkf / qvar) skipped");
            return (calculated, restricted, variables);
        }

        // Every RSZCOMPDIR row whose uid belongs to a named query is excluded, so _queryUids must
        // already be filled by ScanQuery. If it were called earlier, every query would be
        // classified by its DEFTP as if it were a component.
        var queryUids = new HashSet<string>(_queryUids.Select(q => q.CompUid), StringComparer.Ordinal);
        foreach (var compUid in _rszCompDir.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            if (queryUids.Contains(compUid)) continue;
            var row = _rszCompDir[compUid];
            // A component whose element type is none of CKF, SEL or VAR is silently skipped.
            switch (Rsz.Deftp.GetValueOrDefault(compUid, ""))
            {
                case "CKF":
                {
                    var facts = ComponentFactsOf(compUid, row, SapBwEntityKey.CalcKeyFigure.ShortName);
                    calculated.Add(new SapBwCalcKeyFigure
                    {
                        UniqueId = facts.ObjectKey,
                        ParentKey = null,
                        Name = facts.Name,
                        Description = facts.Description,
                        CompUid = facts.CompUid,
                        TechnicalName = facts.TechnicalName,
                        InfoArea = facts.InfoArea,
                        Author = facts.Author,
                        LastChangedBy = facts.LastChangedBy,
                        CreatedDate = facts.CreatedDate,
                        ChangedDate = facts.ChangedDate,
                    });
                    _reusableComponentKeys[compUid] = facts.ObjectKey;
                    break;
                }
                case "SEL":
                {
                    var facts = ComponentFactsOf(compUid, row, SapBwEntityKey.RestrictedKeyFigure.ShortName);
                    restricted.Add(new SapBwRestrictedKeyFigure
                    {
                        UniqueId = facts.ObjectKey,
                        ParentKey = null,
                        Name = facts.Name,
                        Description = facts.Description,
                        CompUid = facts.CompUid,
                        TechnicalName = facts.TechnicalName,
                        InfoArea = facts.InfoArea,
                        Author = facts.Author,
                        LastChangedBy = facts.LastChangedBy,
                        CreatedDate = facts.CreatedDate,
                        ChangedDate = facts.ChangedDate,
                    });
                    _reusableComponentKeys[compUid] = facts.ObjectKey;
                    break;
                }
                case "VAR":
                {
                    var facts = ComponentFactsOf(compUid, row, SapBwEntityKey.QueryVariable.ShortName);
                    variables.Add(new SapBwQueryVariable
                    {
                        UniqueId = facts.ObjectKey,
                        ParentKey = null,
                        Name = facts.Name,
                        Description = facts.Description,
                        CompUid = facts.CompUid,
                        TechnicalName = facts.TechnicalName,
                        InfoArea = facts.InfoArea,
                        Author = facts.Author,
                        LastChangedBy = facts.LastChangedBy,
                        CreatedDate = facts.CreatedDate,
                        ChangedDate = facts.ChangedDate,
                    });
                    break;
                }
            }
        }

        _logger.LogInformation("Phase-3 reusable components: {Ckf} calculated key figures, {Rkf} restricted key figures, "
                               + "{Var} variables (of {Total} RSZCOMPDIR rows)",
                               calculated.Count, restricted.Count, variables.Count, _rszCompDir.Count);
        return (calculated, restricted, variables);
    }

    /// <summary>Name, description, element uid, technical name, owner, info area, change stamp — shared by CKF/RKF/QVAR.</summary>
    private readonly record struct ComponentFacts(string ObjectKey, string Name, string Description, string CompUid,
        string? TechnicalName, string? InfoArea, string? Author, string? LastChangedBy, string? CreatedDate, string? ChangedDate);

    /// <summary>
    /// CKF / RKF / QVAR have no RSZCOMPATTR row — their details live only in RSZCOMPDIR and the
    /// element tables.
    /// </summary>
    private ComponentFacts ComponentFactsOf(string compuid, IReadOnlyDictionary<string, string> row, string shortName)
    {
        // The key is built on the element uid, not a technical name. The key is registered here,
        // even before the caller adds the row, so that edges to it pass the alias check.
        var key = compuid + Suf + shortName;
        _allObjectKeys.Add(key);
        var longName = Rsz.TextLong.GetValueOrDefault(compuid, "");
        var shortText = Rsz.TextShort.GetValueOrDefault(compuid, "");
        return new ComponentFacts(
            ObjectKey: key,
            Name: DisplayName(longName, shortText, compuid),
            Description: longName,
            CompUid: compuid,
            TechnicalName: Rsz.Binding.GetValueOrDefault(compuid, ""),
            InfoArea: row.GetValueOrDefault("INFOAREA"),
            Author: row.GetValueOrDefault("OWNER"),
            LastChangedBy: row.GetValueOrDefault("TSTPNM"),
            CreatedDate: FormatSapDate(row.GetValueOrDefault("CREATED")),
            ChangedDate: FormatSapDate(row.GetValueOrDefault("TSTPDAT")));
    }

    /// <summary>One BW catalog TLOGO code → this scanner's unique_id key.</summary>
    private string? TlogoKey(string? tlogo, string? name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        // The code is upper-cased but not trimmed, so a padded code such as "CUBE " falls into the
        // unmapped default.
        var code = (tlogo ?? "").ToUpperInvariant();
        switch (code)
        {
            case "RSDS": return DataSourceKey(name);
            case "CUBE": return name + $"{Suf}cube";
            case "ODSO":
            case "ADSO": return name + $"{Suf}adso";
            case "HCPR": return name + $"{Suf}hcpr";
            case "IOBJ": return name + $"{Suf}iobj";
            case "TRCS": return name + $"{Suf}trcs";     // InfoSource
            case "DEST": return name + $"{Suf}dest";     // Open Hub destination
            case "FBPA": return name + $"{Suf}fbpa";     // Open ODS view
            case "LSYS": return name + $"{Suf}lsys";     // source system
            case "DTPA": return name + $"{Suf}dtp";
            case "TRFN": return name + $"{Suf}tran";     // a transformation used as a source object
            default:
                // This also counts each miss, so the warning can list unmapped codes by how often
                // they occur.
                _unmappedTlogos.TryGetValue(code, out var n);
                _unmappedTlogos[code] = n + 1;
                return null;   // unknown object type — skip rather than emit an unverified edge
        }
    }

    /// <summary>Length of the DataSource name part in a reference that also carries its connection.</summary>
    private const int ReservedIdLength = 30;

    /// <summary>
    /// A DataSource reference is the 30-char name, optionally followed by its source system
    /// ("name + connection"). Rebuild the DataSource's own key <c>CONNECTION|\|NAME|#|dsrc</c> first,
    /// then fall back to any DataSource key that ends with the bare name.
    /// </summary>
    private string? DataSourceKey(string name)
    {
        // Only a reference longer than 30 characters can carry a connection after the name. For
        // example, a reference whose first 30 characters are "ZDS_REGION" padded with blanks,
        // followed by "SRC100", is rebuilt as "SRC100|\|ZDS_REGION|#|dsrc". If no DataSource was
        // scanned under that key, the code falls through to the bare-name search.
        if (name.Length > ReservedIdLength)
        {
            var reserved = name[..ReservedIdLength].TrimEnd();
            var connection = name[ReservedIdLength..].Trim();
            if (reserved.Length > 0 && connection.Length > 0)
            {
                var rebuilt = $"{connection}{Sep}{reserved}{Suf}dsrc";
                if (_allObjectKeys.Contains(rebuilt)) return rebuilt;
            }
        }
        var padded = $"{name.Trim()}{Suf}dsrc";
        // This is a linear scan over every object key, and it returns the first match in HashSet
        // order. If two source systems each carry a DataSource with the same bare name, which one
        // is picked is not fixed.
        foreach (var key in _allObjectKeys)
            if (key.EndsWith(Sep + name.Trim() + $"{Suf}dsrc", StringComparison.Ordinal) || key == padded)
                return key;
        return null;
    }

    // ---------------------------------------------------------------------------------------
    // small helpers
    // ---------------------------------------------------------------------------------------

    private static int? ToInt(string? v) => int.TryParse(v?.Trim(), out var n) ? n : null;

    /// <summary>
    /// A decimal RFC field arrives as a trailing-sign string ("25.9000000000-"), or as an
    /// empty string when it holds nothing. Returns null for anything it cannot read.
    /// </summary>
    private static double? ParseSapDecimal(string? v)
    {
        var s = (v ?? "").Trim();
        if (s.Length == 0) return null;
        var negative = s.EndsWith('-');
        // Example: "25.9000000000-" gives -25.9. A trailing "+" is removed the same way, and a
        // leading sign is left for double.TryParse to handle.
        if (negative || s.EndsWith('+')) s = s[..^1].TrimEnd();
        return double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? (negative ? -d : d) : null;
    }

    /// <summary>An ABAP date can arrive padded with non-digits; only the leading eight digits are read.</summary>
    private static string? FormatSapDate(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        // Reading stops at the first non-digit. Example: "20240115 " gives "2024-01-15", while
        // "2024-01-15" yields only "2024" and therefore returns null.
        var digits = new string(v.Trim().TakeWhile(char.IsDigit).ToArray());
        if (digits.Length < 8) return null;
        var s = digits[..8];
        return s == "00000000" ? null : $"{s[..4]}-{s[4..6]}-{s[6..8]}";
    }

    private (string Key, string Path) SaveEntity(List<object[]> rows, SapBwEntityKey entityKey,
                                                 bool disambiguateNames = false)
    {
        // The dependency rows are exempt because their first column is not a unique object key.
        if (entityKey.Name != SapBwEntityKey.Dependencies.Name)
        {
            // The same technical name can occur under two objvers rows, which makes the key
            // byte-identical. One colliding key voids the whole polymorphic relation.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var unique = new List<object[]>(rows.Count);
            foreach (var row in rows)
            {
                // The first row seen with a key is kept. Because the scans read OBJVERS rows in
                // table order, which version survives follows that order.
                if (row.Length > 0 && row[0] is string key && !seen.Add(key))
                {
                    _logger.LogWarning("Dropping duplicate {Entity} object key '{Key}'", entityKey.Name, key);
                    continue;
                }
                unique.Add(row);
            }
            rows = unique;
        }

        // De-duplication runs before name qualification, so a dropped duplicate row does not cause
        // its twin's name to be qualified.
        if (disambiguateNames)
            DisambiguateDisplayNames(rows, entityKey);

        var path = Path.ChangeExtension(Path.Combine(_outPath, entityKey.Name), "json");
        using var file = File.CreateText(path);
        using var writer = new JsonTextWriter(file) { Formatting = Formatting.Indented };
        new JsonSerializer().Serialize(writer, rows);
        _logger.LogInformation("Wrote {Count} rows to {File}", rows.Count, entityKey.Name);
        return (entityKey.Name, path);
    }

    /// <summary>Usage statistics of one query, as display strings.</summary>
    private readonly record struct QueryUsage(string ExecutionCount, string DistinctUsers, string LastUsedDate, string AvgRuntimeSec)
    {
        public static QueryUsage None { get; } = new("0", "0", "", "");
    }

    /// <summary>The BEx element tables, indexed by element uid.</summary>
    private sealed class RszModel
    {
        public Dictionary<string, List<(int Position, string LayoutType, string Child)>> Edges { get; } =
            new(StringComparer.Ordinal);

        public Dictionary<string, string> Deftp { get; } = new(StringComparer.Ordinal);

        public Dictionary<string, string> Binding { get; } = new(StringComparer.Ordinal);

        public Dictionary<string, string> TextShort { get; } = new(StringComparer.Ordinal);

        public Dictionary<string, string> TextLong { get; } = new(StringComparer.Ordinal);

        public Dictionary<string, List<(string Iobjnm, string Sign, string Option)>> RangeByElt { get; } =
            new(StringComparer.Ordinal);
    }

    /// <summary>One RSOOBJXREF association row.</summary>
    private readonly record struct XrefRow(string Tlogo, string Objnm, string TlogoDep, string ObjnmDep);
}
