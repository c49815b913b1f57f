namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>
/// Outcome of a whole-batch Include-file read: the files that were read, counters
/// about the reads, or a failure the caller decides what to say about.
/// </summary>
internal sealed class QlikIncludeTextBatch
{
    /// <summary>Number of Reload rows found during the batch.</summary>
    public int Reloads { get; set; }

    /// <summary>Successful ANSI re-reads.</summary>
    public int AnsiRereads { get; set; }

    /// <summary>Reads that failed the first time and were retried.</summary>
    public int Retried { get; set; }

    /// <summary>Over-long lines among the read files.</summary>
    public int LongLines { get; set; }

    /// <summary>Lines cut from the read files.</summary>
    public int LinesLeftCut { get; set; }

    /// <summary>
    /// The failure of the batch; null when the batch did not fail.
    /// </summary>
    public string? Failure { get; set; }

    /// <summary>True when <see cref="Failure"/> should surface as a retryable status rather than Failed.</summary>
    public bool Transient { get; set; }

    /// <summary>
    /// A failed batch carries no files and all counters stay zero; Transient defaults to false, so
    /// a failure is final unless the caller says otherwise.
    /// </summary>
    public static QlikIncludeTextBatch Failed(string failure, bool transient = false) =>
        new() { Failure = failure, Transient = transient };

    /// <summary>
    /// The files of the batch, keyed by their Include value. Keys are matched
    /// case-insensitively.
    /// </summary>
    public Dictionary<string, QlikIncludeTextFile> Files { get; } = new(StringComparer.OrdinalIgnoreCase);
}
