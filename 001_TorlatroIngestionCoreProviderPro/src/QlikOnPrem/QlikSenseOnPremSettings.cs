using System;
using System.Collections.Generic;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Serialization;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>
/// Per-connection scanner options, bound from connection JSON through Newtonsoft.Json; every member
/// is init-only, so an instance never changes after deserialisation and Default can be shared
/// freely.
/// </summary>
public sealed class QlikSenseOnPremSettings : ISetting<QlikSenseOnPremSettings>
{
    /// <summary>
    /// One shared instance with every initializer applied: emit toggles on, retry 3 at 2000 ms, OOM
    /// cap 3, memory guard off, caps and filters at zero or empty.
    /// </summary>
    public static QlikSenseOnPremSettings Default { get; } = new QlikSenseOnPremSettings();

    /// <summary>
    /// Plain bools with no initializer default to false, so each of these behaviours is off unless
    /// the JSON sets it.
    /// </summary>
    public bool ExcludePersonalDataConnections { get; init; }
    /// <summary>
    /// Bound without the placeholder-tolerant converter, unlike the toggles further down.
    /// </summary>
    public bool SkipUnusedDataConnections { get; init; }
    /// <summary>
    /// Off by default, so the scan is not limited to published apps unless the JSON asks for it.
    /// </summary>
    public bool PublishedOnly { get; init; }
    /// <summary>
    /// AppDelayMs has no initializer and defaults to 0.
    /// </summary>
    public int AppDelayMs { get; init; }

    /// <summary>
    /// Numeric and boolean options go through PlaceholderTolerantConverter, so a placeholder label
    /// in the connection JSON binds instead of failing the whole settings object; the plain bool
    /// and int members above take no such path.
    /// </summary>
    [JsonConverter(typeof(PlaceholderTolerantConverter<int>))]
    public int MaxApps { get; init; }

    /// <summary>
    /// Off by default; both diagnostic switches need an explicit true.
    /// </summary>
    [JsonConverter(typeof(PlaceholderTolerantConverter<bool>))]
    public bool DiagnoseLineageSources { get; init; }

    /// <summary>
    /// Defaults to 0 when absent, like every int here without an initializer.
    /// </summary>
    [JsonConverter(typeof(PlaceholderTolerantConverter<int>))]
    public int DiagnoseSampleSize { get; init; }

    /// <summary>
    /// Off by default; this diagnostic switch also needs an explicit true.
    /// </summary>
    [JsonConverter(typeof(PlaceholderTolerantConverter<bool>))]
    public bool DumpLineageCorpus { get; init; }

    /// <summary>Default emit toggles - when the key is absent from the connection
    /// JSON the connector emits these edges / entities. Set to false to suppress
    /// noise per-connection.</summary>
    [JsonConverter(typeof(PlaceholderTolerantConverter<bool>))]
    public bool EmitSourceLineage { get; init; } = true;
    /// <summary>
    /// Each emit toggle below defaults to true through its initializer, so a key missing from the
    /// JSON leaves emission on and only an explicit false turns it off.
    /// </summary>
    [JsonConverter(typeof(PlaceholderTolerantConverter<bool>))]
    public bool EmitScriptSections { get; init; } = true;
    [JsonConverter(typeof(PlaceholderTolerantConverter<bool>))]
    public bool EmitCharts { get; init; } = true;

    /// <summary>When true, on every ExplainsField edge (emitted by
    /// <see cref="EmitCharts"/>) the connector additionally emits a four-segment
    /// ReferencesSourceColumn measure→Column edge by resolving the chart's dimension
    /// field against the data-model load graph (LeafMaterializesColumn). Silent no-op when
    /// the app already carries producer/target third-segment edges. Operator opt-out
    /// remains for symmetry with the EmitCharts toggle.</summary>
    [JsonConverter(typeof(PlaceholderTolerantConverter<bool>))]
    public bool RollUpChartLineageToSheet { get; init; } = true;
    /// <summary>
    /// Defaults to true, like the other emit toggles; false drops variable emission for this
    /// connection only.
    /// </summary>
    [JsonConverter(typeof(PlaceholderTolerantConverter<bool>))]
    public bool EmitVariables { get; init; } = true;
    /// <summary>
    /// Defaults to true; false drops bookmark emission for this connection only.
    /// </summary>
    [JsonConverter(typeof(PlaceholderTolerantConverter<bool>))]
    public bool EmitBookmarks { get; init; } = true;
    /// <summary>
    /// Defaults to true, so ResolveIncludes stays on unless the connection JSON sets it to false.
    /// </summary>
    [JsonConverter(typeof(PlaceholderTolerantConverter<bool>))]
    public bool ResolveIncludes { get; init; } = true;

    /// <summary>Engine HTTP retry count for transient transport faults (host timeout, node
    /// reconnect, network blip). Retries the engine calls that run in App context — reload,
    /// save script, source-table inspection, altscript hook — which can knock a long-lived
    /// app's engine session cleanly mid-call. Bounded & logged; backs off
    /// <see cref="EngineRetryDelayMs"/> between attempts. 0 disables retry (single attempt).</summary>
    [JsonConverter(typeof(PlaceholderTolerantConverter<int>))]
    public int EngineRetryCount { get; init; } = 3;

    /// <summary>Engine retry backoff in milliseconds (fixed delay between attempts). Default 2000.</summary>
    [JsonConverter(typeof(PlaceholderTolerantConverter<int>))]
    public int EngineRetryDelayMs { get; init; } = DefaultEngineRetryDelayMs;

    /// <summary>Default value of <see cref="EngineRetryDelayMs"/>.</summary>
    public const int DefaultEngineRetryDelayMs = 2000;

    /// <summary>Cap on the number of apps an OOM-triggered <see cref="ConnectionOutcome.PartialSuccess"/>
    /// tolerates — once MORE than this many apps in one scan hard-fail with an Engine-node OOM, the
    /// scan escalates to <see cref="ConnectionOutcome.Failed"/> so a single bad app isn't silent but a
    /// persistent OOM (despite the reload backoff + persistence) can't mask as a full success. Default
    /// 3.</summary>
    [JsonConverter(typeof(PlaceholderTolerantConverter<int>))]
    public int MaxOutOfMemorySkippedApps { get; init; } = DefaultMaxOutOfMemorySkippedApps;

    /// <summary>Default value of <see cref="MaxOutOfMemorySkippedApps"/> — the OOM-partial escalation
    /// cap (above this many OOM-skipped apps the scan escalates to Failed).</summary>
    public const int DefaultMaxOutOfMemorySkippedApps = 3;

    /// <summary>Engine memory guard: before each heavy per-app reload, sample the cluster's free
    /// memory and, when it is below <see cref="EngineMinFreeMemoryMb"/>, wait up to
    /// <see cref="EngineMemoryGuardMaxWaitSeconds"/> for the Engine to recover rather than firing a
    /// reload into an already-loaded node (which OOMs and aborts the session). Default off — enable
    /// per-connection once the floor is tuned against the operator's reload footprint.</summary>
    [JsonConverter(typeof(PlaceholderTolerantConverter<bool>))]
    public bool EngineMemoryGuard { get; init; }

    /// <summary>Default value of <see cref="EngineMinFreeMemoryMb"/> — the free-memory floor (MB)
    /// below which the memory guard (when enabled) waits for the Engine to recover before reloading.</summary>
    public const int DefaultEngineMinFreeMemoryMb = 2048;

    /// <summary>Default value of <see cref="EngineMemoryGuardMaxWaitSeconds"/> — the cap (seconds) on
    /// how long the memory guard waits for free memory before proceeding anyway.</summary>
    public const int DefaultEngineMemoryGuardMaxWaitSeconds = 600;

    /// <summary>Free-memory floor (MB) for the Engine memory guard — waits while the Engine reports
    /// less than this free. Default 2048.</summary>
    [JsonConverter(typeof(PlaceholderTolerantConverter<int>))]
    public int EngineMinFreeMemoryMb { get; init; } = DefaultEngineMinFreeMemoryMb;

    /// <summary>Maximum seconds the memory guard waits for free memory before proceeding anyway.
    /// Default 600 (10 min).</summary>
    [JsonConverter(typeof(PlaceholderTolerantConverter<int>))]
    public int EngineMemoryGuardMaxWaitSeconds { get; init; } = DefaultEngineMemoryGuardMaxWaitSeconds;
    /// <summary>
    /// ReadQvdHeaders defaults to false, so QVD header reading stays off until the connection JSON
    /// turns it on.
    /// </summary>
    [JsonConverter(typeof(PlaceholderTolerantConverter<bool>))]
    public bool ReadQvdHeaders { get; init; }
    /// <summary>
    /// MaxQvdHeaders has no initializer and defaults to 0.
    /// </summary>
    [JsonConverter(typeof(PlaceholderTolerantConverter<int>))]
    public int MaxQvdHeaders { get; init; }

    /// <summary>Producer-script reader. When true, the connector walks the
    /// producer app metadata captured during the QVD scan, requests the <c>LoadScript</c>
    /// field for each managed (QVD-producer) app, walks the script text via
    /// <see cref="QscriptStoreLoadRecognizer"/>, and materialises Table-grain Relational
    /// Entities plus <c>...::ProducesQvd</c> Relations on the connection.
    /// Default false to preserve backwards-compatible smoke-preview behaviour.</summary>
    [JsonConverter(typeof(PlaceholderTolerantConverter<bool>))]
    public bool ReadProducerScripts { get; init; }

    /// <summary>Safety cap on the number of producer apps the script reader
    /// retrieves per scan. When more producer apps are detected than this cap, the
    /// excess apps are skipped and a <c>parse-issue</c> entry is added to the
    /// <c>producer-script-stats</c> artifact.</summary>
    [JsonConverter(typeof(PlaceholderTolerantConverter<int>))]
    public int MaxProducerApps { get; init; }

    /// <summary>Draw-side producer lineage. When
    /// true, the connector reads the <c>LoadScript</c> of every non-QVD (`/writer-app/`)
    /// app discovered during the QVD scan directly via
    /// <c>get_doc_script</c> and walks it through <see cref="QscriptStoreLoadRecognizer"/>,
    /// emitting <c>ProducesQvd</c> + <c>LineageType="generation"</c> writes
    /// against the same per-connection Table entities the consume side
    /// uses for <c>FromQvd</c> + <c>LineageType="use"</c> reads.
    /// Default false. The cap is shared
    /// (<see cref="MaxProducerApps"/>); the writer arm is additionally
    /// bounded by <see cref="MaxWriterApps"/>.</summary>
    [JsonConverter(typeof(PlaceholderTolerantConverter<bool>))]
    public bool DrawWriterApps { get; init; }

    /// <summary>Hard cap on draw-side writer-app script reads per scan.
    /// Excess `/writer-app/` apps beyond this cap are skipped with a
    /// <c>parse-issue</c> row in the <c>producer-script-stats</c> artifact.
    /// Operators with a larger estate can lift the cap per
    /// scan via the connection JSON.</summary>
    [JsonConverter(typeof(PlaceholderTolerantConverter<int>))]
    public int MaxWriterApps { get; init; }

    /// <summary>Opt-in script variable substitution targets, one <c>name=value</c> per
    /// line (e.g. <c>vRowLimit=100</c>). The engine does NOT expose macro/variable
    /// definitions over the QRS API, so these are supplied here when you want the
    /// lineage produced against concrete per-load values (e.g. a LOAD … FIRST $(vRowLimit)).
    /// Blank (the default) disables substitution — the scan then follows the engine's own
    /// defaults. Unreferenced entries are ignored.</summary>
    public string? ScriptVariables { get; init; }

    /// <summary>Server-side app discovery filters. Each comma-separated value
    /// drives a QRS <c>include=</c> / <c>exclude=</c> filter on the <c>/app/full</c>
    /// call so the producer-app set narrows at the source instead of forcing the
    /// connector to page through every app.</summary>
    [JsonConverter(typeof(SeparatedStringToArrayConverter))]
    public IReadOnlyCollection<string> ApplicationIds { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Stream filters bind from a separated string to an array and start as an empty array, so a
    /// missing key yields an empty collection rather than null.
    /// </summary>
    [JsonConverter(typeof(SeparatedStringToArrayConverter))]
    public IReadOnlyCollection<string> IncludeStreams { get; init; } = Array.Empty<string>();

    /// <summary>
    /// ExcludeStreams binds and defaults the same way as IncludeStreams.
    /// </summary>
    [JsonConverter(typeof(SeparatedStringToArrayConverter))]
    public IReadOnlyCollection<string> ExcludeStreams { get; init; } = Array.Empty<string>();

    /// <summary>Per-scan override of the tenant-wide
    /// <c>DataConnectionSettings.Exclude.Host</c> /
    /// <c>Exclude.Database</c> / <c>Exclude.Owner</c>. Each comma-separated value is
    /// OR-combined with the tenant set on every connector. Empty (default) keeps only the
    /// tenant set.</summary>
    [JsonConverter(typeof(SeparatedStringToArrayConverter))]
    public IReadOnlyCollection<string> ExcludeDataConnections { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Tag filters follow the same rule: split from a separated string, and empty rather than null
    /// when the key is absent.
    /// </summary>
    [JsonConverter(typeof(SeparatedStringToArrayConverter))]
    public IReadOnlyCollection<string> IncludeConnectionTags { get; init; } = Array.Empty<string>();

    /// <summary>
    /// ExcludeConnectionTags binds and defaults the same way as IncludeConnectionTags.
    /// </summary>
    [JsonConverter(typeof(SeparatedStringToArrayConverter))]
    public IReadOnlyCollection<string> ExcludeConnectionTags { get; init; } = Array.Empty<string>();

    /// <summary>Per-node data-model source. <c>"metadataApi"</c> (default) keeps the native
    /// DataModelMetadata API extraction with the silent engine fallback on metadata-API unavailability.
    /// <c>"engine"</c> skips metadata-API extraction entirely for every app, reconstructs the
    /// data-model graph from the engine STATIC_SCRIPT, and emits the same downstream three-segment
    /// source-lineage edges the metadata-API path produces.</summary>
    public string? DataModelSource { get; init; }

    /// <summary>Convenience predicate — true when the operator either left
    /// <see cref="DataModelSource"/> null/whitespace (the historical default) or typed
    /// anything other than <c>"engine"</c> (case-insensitive).</summary>
    [JsonIgnore]
    internal bool DataModelFromMetadataApi =>
        !string.Equals(DataModelSource?.Trim(), DataModelSourceEngine, StringComparison.OrdinalIgnoreCase);

    /// <summary>The Qlik Engine route for source-lineage — bypasses the native
    /// DataModelMetadata API for EVERY app, reconstructing the data-model graph from the
    /// engine <c>STATIC_SCRIPT</c> instead.</summary>
    public const string DataModelSourceEngine = "engine";

    /// <summary>The recommended default — keep native DataModelMetadata API primary with engine
    /// fallback. The engine fallback only engages if the metadata API is genuinely unavailable
    /// (metadata-service restart, transient network partition).</summary>
    public const string DataModelSourceMetadataApi = "metadataApi";

    /// <summary>Recognition check — the operator typed a DataModelSource value the
    /// connector does not understand. The connection schema only declares the
    /// <c>metadataApi</c> / <c>engine</c> options (rendering as a dropdown), but a hand-rolled
    /// JSON or an older connection record can still carry an unknown value; the connector warns
    /// at load time and falls back to the default. Empty/null/whitespace is the implicit default
    /// (treated as <c>metadataApi</c> by <see cref="DataModelFromMetadataApi"/>), so it does NOT
    /// trigger the warning.</summary>
    [JsonIgnore]
    internal bool DataModelSourceUnrecognised =>
        !string.IsNullOrWhiteSpace(DataModelSource)
        && !string.Equals(DataModelSource.Trim(), DataModelSourceEngine, StringComparison.OrdinalIgnoreCase)
        && !string.Equals(DataModelSource.Trim(), DataModelSourceMetadataApi, StringComparison.OrdinalIgnoreCase)
        // Placeholder values render through the QlikScan per-node override panel as the field's
        // example label, NOT a real source value; treat them as the implicit default so the
        // recognition warning doesn't fire on a fresh per-node override.
        && !string.Equals(DataModelSource.Trim(), "placeholder", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(DataModelSource.Trim(), "dummy", StringComparison.OrdinalIgnoreCase);
}
