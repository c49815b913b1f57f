/*
 * Plain counters that QlikWriterAppHop raises in Draw and Decide and reads back in Summary. The
 * same instance is also passed to the builder's AddWriterAppLineage, which can raise the edge and
 * entry counters.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// The hop's account of what it did and why - the second half of the summary, so a run shows what it found.
internal sealed class QlikWriterAppStats
{
    /// <summary>
    /// Each header counted here also raises exactly one of WithoutCreator and WithCreator, so the
    /// two always add up to this value.
    /// </summary>
    public int HeadersWithoutUpstream { get; set; }

    public int SegmentedByProducerPass { get; set; }

    public int WithoutCreator { get; set; }

    public int WithCreator { get; set; }

    public int CreatorNotAnApp { get; set; }

    public int CreatorNotInQrs { get; set; }

    public int CreatorAmbiguous { get; set; }

    /// <summary>
    /// Decide caches its result per app, so each writer app raises exactly one of WritersScanned,
    /// WritersInScopeNotOpened, WritersOutsideScope, WritersExcluded and WritersCapped.
    /// </summary>
    public int WritersScanned { get; set; }

    public int WritersInScopeNotOpened { get; set; }

    public int WritersOutsideScope { get; set; }

    public int WritersExcluded { get; set; }

    public int WritersCapped { get; set; }

    public int HeadersExcluded { get; set; }

    public int HeadersCapped { get; set; }

    public int QvdToAppEdges { get; set; }

    public int StoreAlreadyPlaced { get; set; }

    public int AppToSourceEdges { get; set; }

    public int NewSourceNodes { get; set; }

    public int EntriesNotExternal { get; set; }

    public int EntriesUnresolvedVariable { get; set; }

    public int EntriesNotAFile { get; set; }

    public int EntriesSelf { get; set; }

    public int EntriesDeadWithoutSchema { get; set; }

    public int KeyCollisions { get; set; }
}
