using System;
using System.Collections.Generic;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>
/// LoadsBefore defaults to zero, and Refusal stays null unless the stored file was refused.
/// </summary>
internal sealed record QlikScriptStoredFile(
    string TableName, string Path,
    IReadOnlyCollection<QlikLineageRef> Feeds, string? Refusal = null,
    int LoadsBefore = 0);

/// <summary>
/// Unresolved marks a load whose references could not all be traced; Optional defaults to false.
/// </summary>
internal sealed record QlikScriptLoad(
    IReadOnlyList<QlikLineageRef> Refs, bool Unresolved, bool Optional = false);

internal sealed class QlikScriptFeedAnalysis
{
    public List<QlikScriptStoredFile> Stores { get; } = new();
    public List<QlikScriptLoad> Loads { get; } = new();
    /// <summary>
    /// A set, so a source reached by several loads is held once, while Loads keeps every load.
    /// </summary>
    public HashSet<QlikLineageRef> AllSources { get; } = new();
    public int UnresolvedStores { get; set; }
    public int UnresolvedSources { get; set; }
    public int SourcesPastVariables { get; set; }
    // A variable reference the simulator could not substitute, named, with a count.
    public SortedDictionary<string, int> UnresolvedVariables { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Adds one per occurrence of each name found in the text, so a variable used twice counts as
    /// two.
    /// </summary>
    internal void CountUnresolved(string? text)
    {
        foreach (var name in QlikSenseOnPremLineage.UnresolvedVariableNames(text))
            UnresolvedVariables[name] = UnresolvedVariables.GetValueOrDefault(name) + 1;
    }

    /// <summary>
    /// Keyed by shape with ordinal case, unlike UnresolvedVariables, which merges names differing
    /// only in case.
    /// </summary>
    public SortedDictionary<string, int> UnclassifiedShapes { get; } = new(StringComparer.Ordinal);
    public List<string> GateFailures { get; } = new();
    public bool Untrackable { get; set; }
    public bool Exited { get; set; }
    public int UnreadableStores { get; set; }
    public int UnclassifiedStatements { get; set; }

    // Whether those were everything there was to see - so the reading is the script.
    public bool StraightLine => GateFailures.Count == 0;

    // The script shape the detector watched for - a SUB, a function, a control block - in the
    // source the connector read, whatever the gate then allowed for.
    public SortedSet<string> Features { get; } = new(StringComparer.Ordinal);

    // A CALL or a $(Must_Include=...) the caller names but nothing defines - evidence
    // of a dependency the read could not follow.
    public SortedDictionary<string, int> UnresolvedCalls { get; } = new(StringComparer.Ordinal);

    // A construct that decides something rather than moves data.
    public SortedDictionary<string, int> ControlBlocks { get; } = new(StringComparer.Ordinal);

    // A block that opens and closes with nothing done between the two.
    public SortedDictionary<string, int> BlocksWithoutEffect { get; } = new(StringComparer.Ordinal);
    // A $(Subroutine(...)) expansion the reader inlined.
    public int InlinedCalls { get; set; }
}
