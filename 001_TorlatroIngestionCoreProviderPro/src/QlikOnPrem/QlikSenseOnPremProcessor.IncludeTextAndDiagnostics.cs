/*
 * Re-reads a script's include files as text through a header session, splices them in, and
 * re-parses the result so the script-derived sources and targets reflect the included content. A
 * session failure that no text read could recover from fails the whole run with a logged warning.
 * QlikLineageDiagnostics is a separate bag of settable counters and keyed tallies, filled in
 * elsewhere.
 */
using System.Net.WebSockets;
using Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem
{
    public partial class QlikSenseOnPremProcessor
    {
        /// <summary>
        /// If nothing was spliced, the original metadata comes back unchanged. Otherwise a copy is
        /// returned carrying the new include stats and the lists parsed from the spliced script.
        /// </summary>
        private async Task<AppMetadata> ResolveIncludeTextAsync(QlikIncludeTextSource includeText, AppMetadata metadata, QlikIncludeTextStats stats, CancellationToken ct)
        {
            var headerStats = new QlikQvdHeaderStats();
            List<(string Script, QlikIncludeStats Stats)>? resolved = null;

            // The await using block disposes the session even when resolution throws, before the
            // null check below runs.
            await using (var session = new QlikQvdHeaderSession(HeaderSessionConnector, headerStats) { TextRetryDelayMs = _settings.EngineRetryDelayMs })
            {
                try
                {
                    // A one-element batch is passed, so resolved[0] is this script's result. Only
                    // transport, socket, IO and timeout errors are caught, plus cancellations not
                    // caused by ct, which are treated as lost sessions; a real caller cancellation
                    // still propagates.
                    resolved = await includeText.ResolveAsync(
                        [(metadata.RawScript, metadata.IncludeContents)],
                        session.ReadTextAsync,
                        stats,
                        false,
                        ct);
                }
                catch (Exception ex) when (ex is QlikEngineTransportException or WebSocketException or IOException or TimeoutException
                                           || ex is OperationCanceledException && !ct.IsCancellationRequested)
                {
                    // The ??= keeps any more specific reason that ResolveAsync already wrote into
                    // stats.
                    stats.Failure ??= "the session app for include text reads could not be opened or was lost";
                }
            }

            // Resolved stays null when the catch ran, so the run is stopped instead of producing
            // metadata without include content.
            if (resolved is null)
            {
                var message = $"Qlik: reading include files as text through a session app failed twice ({stats.Failure}). The run is failed rather than ingested without them: as a diff, it would move the sources their variables name. Turn ResolveIncludes off to scan without it.";
                await IngestionLogWarning(message);
                throw new InvalidOperationException(message);
            }

            var (script, includeStats) = resolved[0];
            // With zero spliced includes the script is unchanged, so the earlier parse still holds
            // and re-parsing is skipped.
            if (includeStats.SplicedFromText == 0)
                return metadata;

            // The fresh stats lack the earlier engine-call count, so it is copied over to keep the
            // total.
            includeStats.EngineCalls = metadata.Includes.EngineCalls;
            var parsed = ParseScript(script);

            // The with-expression copies every other field, RawScript among them, and replaces
            // only the include stats and the four parsed lists.
            return metadata with
            {
                Includes = includeStats,
                ScriptFileSources = parsed.FileSources,
                ScriptFileReads = parsed.FileReads,
                ScriptStoreTargets = parsed.StoreTargets,
                ScriptResidentLoads = parsed.ResidentLoads
            };
        }
    }

    /// <summary>
    /// Each string-keyed dictionary maps a name to how often it was seen, and QualificationDepth
    /// maps a depth to its count.
    /// </summary>
    internal sealed class QlikLineageDiagnostics
    {
        public int AppsSampled { get; set; }
        public int AppsWithNoLineage { get; set; }
        public int Entries { get; set; }
        public int MaxEntriesPerApp { get; set; }
        public int StatementsPresent { get; set; }
        public int StatementsAbsent { get; set; }
        public int StatementsUnparsed { get; set; }
        public int DataModelTables { get; set; }
        public int DataModelTablesMatched { get; set; }
        public Dictionary<string, int> Kinds { get; } = [];
        public Dictionary<string, int> DiscriminatorShapes { get; } = [];
        public Dictionary<string, int> StatementVerbs { get; } = [];

        public Dictionary<int, int> QualificationDepth { get; } = [];

        public HashSet<string> ReferencedConnections { get; } = [];

        public HashSet<string> ParsedTableNames { get; } = [];

        public HashSet<string> ParsedFileStems { get; } = [];
    }
}
