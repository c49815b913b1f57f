using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

// The kinds of source a LOAD statement can read from. Module-internal.
internal enum QlikSourceKind
{
    /// <summary>
    /// Unknown is the default value of the enum and stands for a source that was not classified.
    /// </summary>
    Unknown,
    LibConnection,
    LibFile,
    FilePath,
    Inline,
    Resident,
    Autogenerate
}

// The names a $Include statement can be skipped by. Module-internal.
internal static class QlikIncludeSkip
{
    /// <summary>
    /// Reason texts recorded for skipped $Include statements. SizeCap has the same text as
    /// QlikIncludeNotRead.SizeCap.
    /// </summary>
    public const string UnresolvedVariable = "unresolved variable";
    public const string Repeat = "repeat";
    public const string DepthCap = "depth cap";
    public const string CallCap = "call cap";
    public const string SizeCap = "size cap";
}
