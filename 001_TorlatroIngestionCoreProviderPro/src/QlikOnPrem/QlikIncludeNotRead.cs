/*
 * Fixed reason strings, one for each case in which an included file goes unread. They range from
 * path checks, through the file, round and size caps, to encoding and an engine refusal.
 */
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

// The names the $Include layer gives a file it could not read. Module-internal.
internal static class QlikIncludeNotRead
{
    public const string UnsafePath = "unsafe path";
    public const string NoFolderConnection = "no folder connection";
    public const string RelativePath = "relative path";
    public const string FileCap = "file cap";
    public const string RoundCap = "round cap";
    public const string IncompleteRead = "incomplete read";
    /// <summary>
    /// Holds the same text as QlikIncludeSkip.SizeCap, so the string alone does not tell a skipped
    /// include from an unread file.
    /// </summary>
    public const string SizeCap = "size cap";
    public const string UnsupportedEncoding = "unsupported encoding";

    /// <summary>
    /// The member name and its text differ; the engine refusal is what is recorded.
    /// </summary>
    public const string NoSession = "read refused by the engine";
}
