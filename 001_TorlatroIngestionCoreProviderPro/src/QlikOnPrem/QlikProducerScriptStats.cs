namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>Producer-level statistics for one scan (spec §F.1).</summary>
internal sealed class QlikProducerScriptStats
{
    /// <summary>
    /// Any other code, or no code at all, is counted as some other refusal rather than as denied.
    /// </summary>
    private const int AccessDeniedCode = 5;

    /// <summary>Methods refused with access denied, keyed by method name.</summary>
    public SortedDictionary<string, int> Denied { get; } = new(StringComparer.Ordinal);

    /// <summary>Methods that refused for any other reason, keyed by method name and the code returned.</summary>
    public SortedDictionary<string, int> OtherRefused { get; } = new(StringComparer.Ordinal);

    /// <summary>Why the gate dropped a statement to flat, counted per feature (spec §F.1).</summary>
    public SortedDictionary<string, int> GateFirstFeature { get; } = new(StringComparer.Ordinal);

    /// <summary>Every feature each refused statement exercises, counted even
    /// when a different feature ruled first.</summary>
    public SortedDictionary<string, int> FeaturesPresent { get; } = new(StringComparer.Ordinal);

    /// <summary>Count per name, not per occurrence.</summary>
    public SortedDictionary<string, int> UnresolvedVariables { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Top-level shapes the classifier named nothing for (spec §F.1).</summary>
    public SortedDictionary<string, int> UnclassifiedShapes { get; } = new(StringComparer.Ordinal);

    public int CandidateQvds { get; set; }

    public int WithoutCreator { get; set; }

    public int CreatorNotAnApp { get; set; }
    public int DistinctApps { get; set; }
    public int SkippedInScope { get; set; }
    public int SkippedUnknownApp { get; set; }

    /// <summary>Creator app is on a QlikStream the stream exclusion names.</summary>
    public int SkippedExcludedStream { get; set; }
    public int SkippedOverCap { get; set; }
    public int Opened { get; set; }
    public int ScriptsParsed { get; set; }
    public int GateStraightLine { get; set; }
    public int GateRefused { get; set; }
    public int WritersWithReloadTime { get; set; }
    /// <summary>The QVD was written after its app's last reload. Statement bodies are not versioned,
    /// so the spliced script may no longer be what wrote this file - a candidate for the unproven
    /// caveat, not the same thing as dated (spec sections 10 and 12).</summary>
    public int WritersModifiedAfterReload { get; set; }
    public int TablelessRead { get; set; }
    public int UnresolvedStores { get; set; }
    public SortedDictionary<string, int> RefusedStores { get; } = new(StringComparer.Ordinal);

    public int UnresolvedSources { get; set; }
    public int SourcesPastVariables { get; set; }
    public int UntrackableScripts { get; set; }
    public int UnreadableStores { get; set; }

    public int QvdsSegmented { get; set; }

    public int EdgesDrawn { get; set; }
    public int NewSourceNodes { get; set; }

    public int KeyCollisions { get; set; }

    /// <summary>More than one STORE wrote the same QVD.</summary>
    public int AmbiguousStores { get; set; }
    public int OrderDisagreements { get; set; }
    public int HeaderOnlyRefused { get; set; }
    public int AmbiguousConnection { get; set; }
    public int AmbiguousFileName { get; set; }
    public int ScriptOnly { get; set; }
    public int HeaderOnly { get; set; }
    public int HeaderOtherTable { get; set; }
    public int UnmatchedStores { get; set; }
    /// <summary>Non-null when the scan was aborted (e.g. Cloud detected).</summary>
    public string? Failure { get; set; }

    public int ScriptsWithIncludes { get; set; }
    public int ScriptsStillIncluding { get; set; }
    public int CallsInlined { get; set; }
    public QlikIncludeStats Includes { get; } = new();
    public QlikIncludeTextStats IncludeText { get; } = new();
    public SortedDictionary<string, int> CallsNotInlined { get; } = new(StringComparer.Ordinal);

    public void RefuseStore(string reason)
    {
        // A reason seen for the first time starts at zero and becomes 1; each later call adds one.
        RefusedStores[reason] = RefusedStores.GetValueOrDefault(reason) + 1;
    }

    public SortedDictionary<string, int> ControlBlocks { get; } = new(StringComparer.Ordinal);
    public SortedDictionary<string, int> BlocksWithoutEffect { get; } = new(StringComparer.Ordinal);

    /// <summary>Records that a method refused, counted under Denied for access denied and under OtherRefused otherwise.</summary>
    public void Refuse(string method, int? code)
    {
        // Code 5 is the one treated as access denied; a null code is not, so it lands in
        // OtherRefused under the key "method none".
        var table = code == AccessDeniedCode ? Denied : OtherRefused;
        // Access denied is keyed by method alone; anything else keys on method and code, e.g.
        // Refuse("GetScript", 3) counts under "GetScript 3" and Refuse("GetScript", null) under
        // "GetScript none".
        var key = code == AccessDeniedCode ? method : $"{method} {code?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "none"}";
        table[key] = table.GetValueOrDefault(key) + 1;
    }
}
