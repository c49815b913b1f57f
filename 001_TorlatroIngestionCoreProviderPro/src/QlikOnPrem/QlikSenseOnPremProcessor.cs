/*
 * Holds the settings, loggers and per-run state for pulling Qlik Sense on-prem lineage, and its
 * constructor sets them up. It parses the pinned script variables once and creates a lineage
 * corpus only when corpus dumping is on. It also points WriterSession, HeaderSessionConnector and
 * AppEngineConnector at this class's own connection methods.
 */
using Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;
using Torlatro.Ingestion.Shared.Logging;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>
/// Extracts Qlik Sense on-prem lineage from the apps' load scripts.
/// </summary>
public partial class QlikSenseOnPremProcessor {

    private readonly string _outPath;
    private readonly ILogger _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly QlikSenseOnPremConnectionOptions _connectionOptions;
    private readonly QlikSenseOnPremSettings _settings;
    private readonly IIngestionLogger _ingestionLogger;
    private readonly QlikLineageCorpus _corpus;
    private readonly Dictionary<string, string> _pinned;
    /// <summary>
    /// Set only through the out argument of the pinned-variable parse in the constructor.
    /// </summary>
    private readonly int _pinnedIgnored;
    /// <summary>
    /// Keys are ordered by an ordinal comparison of their decimal text, not by numeric value, so 10
    /// sorts before 9 because '1' comes before '9'.
    /// </summary>
    private readonly SortedDictionary<int, int> _includeRefusalCodes =
        new(Comparer<int>.Create((a, b) => string.CompareOrdinal(a.ToString(), b.ToString())));
    internal const string UnresolvedSourcesConnectionId = "core_qlik_sense_enterprise:unresolved_sources";
    internal const int DefaultMaxQvdHeaders = 200;
    internal const int MaxQvdHeaderRounds = 4;
    internal const int MinWriterPacingMs = 1000;
    internal const int MetadataEndpointProbeApps = 3;
    private readonly Dictionary<string, List<QlikTable>> _metadataTables;
    private bool _metadataEndpointAnswered;
    private bool _metadataEndpointUnsupported;
    private int _metadataNotFoundInARow;
    private const string DiscoveryPrefix = "Qlik lineage discovery:";
    private const int DefaultDiscoverySampleSize = 25;
    private const int DiscoveryMaxShapes = 8;
    private const int UpstreamNamesLogged = 25;
    private const int DiscoveryMaxShapeLength = 120;
    private readonly QlikLineageDiagnostics _diagnostics;
    private readonly List<string> _diagnosticReport = new();
    private const string DiagnosticFileName = "qlik-lineage-diagnostic.txt";

    public QlikSenseOnPremProcessor(
        string outPath,
        ILoggerFactory loggerFactory,
        QlikSenseOnPremConnectionOptions connectionOptions,
        QlikSenseOnPremSettings settings,
        IIngestionLogger ingestionLogger = null) {
        _outPath = outPath;
        _logger = loggerFactory.CreateLogger<QlikSenseOnPremProcessor>();
        _loggerFactory = loggerFactory;
        _connectionOptions = connectionOptions;
        _settings = settings;
        // Parsing happens once here, so every later read of _pinned sees the same result. The
        // parser's count of entries it ignored goes into _pinnedIgnored.
        _pinned = QlikSenseOnPremScriptParser.ParsePinnedVariables(settings.ScriptVariables, out _pinnedIgnored);
        // Stays null unless DumpLineageCorpus is set, so any code that uses _corpus must handle
        // null.
        _corpus = settings.DumpLineageCorpus ? new QlikLineageCorpus() : null;
        // Falls back to EmptyIngestionLogger, so this field is never null after construction.
        _ingestionLogger = ingestionLogger ?? new EmptyIngestionLogger();
        WriterSession = OpenWriterSession;
        HeaderSessionConnector = ConnectHeaderSession;
        AppEngineConnector = ConnectAppEngine;
    }
}
